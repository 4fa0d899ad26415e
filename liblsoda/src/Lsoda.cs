using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace liblsoda
{
    /// <summary>
    /// The worksheet function lsoda(y0, t0, t1, n, D(t, y)): solves y' = D(t, y), y(t0) = y0, and
    /// returns n+1 rows [t, y1..yN] at the times t0 + k(t1-t0)/n, the first row the initial state.
    /// </summary>
    public class Lsoda : IFunction
    {
        public static int[] Arguments = { 5 };

        private const double RelativeTolerance = 1e-8;
        private const double AbsoluteTolerance = 1e-10;

        private readonly int argsCount;

        public Lsoda(int argsCount)
        {
            this.argsCount = argsCount;
        }

        public Term Info
        {
            get { return GetTermInfo("ENG"); }
        }

        public TermInfo GetTermInfo(string lang)
        {
            return new TermInfo("lsoda", TermType.Function, argsCount, "lsoda(y0, t0, t1, n, D(t, y)) solves y' = D(t, y) from y(t0) = y0 to t1 in n steps with LSODA.");
        }

        /// <summary>
        /// Evaluated numbers can't carry the system D(t, y), so this way is never taken.
        /// </summary>
        public bool NumericEvaluation(Term term, TNumber[] p, ref TNumber r)
        {
            return false;
        }

        public unsafe bool TryEvaluateExpression(Entry value, Store store, ref Entry result)
        {
            TValue y0 = Computation.NumericCalculation(value.Items[0], store);
            double t0 = Computation.NumericCalculation(value.Items[1], store).ToDouble();
            double t1 = Computation.NumericCalculation(value.Items[2], store).ToDouble();
            int n = (int)Computation.NumericCalculation(value.Items[3], store).ToDouble();
            bool isMatrix = y0 is TMatrix;
            double[] y = isMatrix ? ((TMatrix)y0).unit.Cast<TNumber>().Select(u => u.obj.ToDouble()).ToArray() : new[] { y0.ToDouble() };
            double[] times = Enumerable.Range(0, n + 1).Select(k => t0 + k * (t1 - t0) / n).ToArray();

            SolveContext.Init(isMatrix, value.Items[4], null, ref store);
            double[,] states = Native.Solve(SolveContext.Functions, y, times, RelativeTolerance, AbsoluteTolerance);

            var unit = new TNumber[n + 1, 1 + y.Length];
            for (int k = 0; k <= n; k++)
            {
                unit[k, 0] = new TNumber(times[k], 1);
                for (int i = 0; i < y.Length; i++)
                    unit[k, 1 + i] = new TNumber(states[k, i], 1);
            }
            result = Entry.Create(new TMatrix(unit).ToTerms());
            return true;
        }
    }
}
