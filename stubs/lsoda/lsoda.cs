// Stand-in for the native LSODA library, which no registry serves: it hands the integration of
// dy/dt = f(t, y) on to SUNDIALS CVODE (BDF with a dense Newton solver, stiff and non-stiff) from
// Debian's package libsundials-cvode6.
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace liblsoda
{
    internal static unsafe class Native
    {
        /// <summary>
        /// The right-hand side, in the form of SolveContext.Functions.
        /// </summary>
        public delegate void Function(int n, double t, double* y, double* dy);

        private delegate int Rhs(double t, IntPtr y, IntPtr ydot, IntPtr data);

        private const string Cvode = "libsundials_cvode.so.6";
        private const int CV_BDF = 2, CV_NORMAL = 1;

        [DllImport(Cvode)] private static extern int SUNContext_Create(IntPtr comm, out IntPtr ctx);
        [DllImport(Cvode)] private static extern int SUNContext_Free(ref IntPtr ctx);
        [DllImport(Cvode)] private static extern IntPtr N_VNew_Serial(long length, IntPtr ctx);
        [DllImport(Cvode)] private static extern double* N_VGetArrayPointer(IntPtr v);
        [DllImport(Cvode)] private static extern void N_VDestroy(IntPtr v);
        [DllImport(Cvode)] private static extern IntPtr SUNDenseMatrix(long rows, long cols, IntPtr ctx);
        [DllImport(Cvode)] private static extern void SUNMatDestroy(IntPtr a);
        [DllImport(Cvode)] private static extern IntPtr SUNLinSol_Dense(IntPtr y, IntPtr a, IntPtr ctx);
        [DllImport(Cvode)] private static extern int SUNLinSolFree(IntPtr ls);
        [DllImport(Cvode)] private static extern IntPtr CVodeCreate(int lmm, IntPtr ctx);
        [DllImport(Cvode)] private static extern int CVodeInit(IntPtr mem, Rhs f, double t0, IntPtr y);
        [DllImport(Cvode)] private static extern int CVodeSStolerances(IntPtr mem, double rtol, double atol);
        [DllImport(Cvode)] private static extern int CVodeSetLinearSolver(IntPtr mem, IntPtr ls, IntPtr a);
        [DllImport(Cvode)] private static extern int CVode(IntPtr mem, double tout, IntPtr y, out double t, int itask);
        [DllImport(Cvode)] private static extern void CVodeFree(ref IntPtr mem);

        /// <summary>
        /// Integrates from times[0], where y is y0, through each later time in turn, continuing
        /// from the last state; row k of the result is y at times[k].
        /// </summary>
        public static double[,] Solve(Function f, double[] y0, double[] times, double rtol, double atol)
        {
            int n = y0.Length;
            var result = new double[times.Length, n];
            Exception error = null;
            // An exception must not cross CVODE's frames: it is kept, CVODE is told to stop, and
            // it is thrown again once CVode has returned.
            Rhs rhs = (t, y, ydot, data) =>
            {
                try { f(n, t, N_VGetArrayPointer(y), N_VGetArrayPointer(ydot)); return 0; }
                catch (Exception ex) { error = ex; return -1; }
            };
            IntPtr ctx;
            SUNContext_Create(IntPtr.Zero, out ctx);
            IntPtr state = N_VNew_Serial(n, ctx);
            double* ys = N_VGetArrayPointer(state);
            for (int i = 0; i < n; i++)
                ys[i] = result[0, i] = y0[i];
            IntPtr mem = CVodeCreate(CV_BDF, ctx);
            IntPtr a = SUNDenseMatrix(n, n, ctx);
            IntPtr ls = SUNLinSol_Dense(state, a, ctx);
            try
            {
                CVodeInit(mem, rhs, times[0], state);
                CVodeSStolerances(mem, rtol, atol);
                CVodeSetLinearSolver(mem, ls, a);
                for (int k = 1; k < times.Length; k++)
                {
                    double t;
                    int flag = CVode(mem, times[k], state, out t, CV_NORMAL);
                    if (error != null)
                        ExceptionDispatchInfo.Capture(error).Throw();
                    if (flag < 0)
                        throw new Exception(string.Format("lsoda failed at t = {0} (CVODE error {1})", t, flag));
                    for (int i = 0; i < n; i++)
                        result[k, i] = ys[i];
                }
            }
            finally
            {
                CVodeFree(ref mem);
                SUNLinSolFree(ls);
                SUNMatDestroy(a);
                N_VDestroy(state);
                SUNContext_Free(ref ctx);
                GC.KeepAlive(rhs);
            }
            return result;
        }
    }
}
