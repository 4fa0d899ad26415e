using System;
using System.IO;
using SMath.Math.Numeric;
using SMath.Math;
using SMath.Math.Symbolic;
using SMath.Manager;
using System.Runtime.InteropServices;
namespace liblsoda
{
    /// <summary>
    /// Holds the equation system and evaluation store for the native solver's callbacks; the state
    /// is static, so it serves one solve at a time and Init must run before any callback.
    /// </summary>
    public class SolveContext
    {
        public static bool isMatrix=false;
        public static SMath.Manager.Entry system;
        public static SMath.Manager.Entry jacob;
        public static SMath.Math.Store store;
        public static void Init([MarshalAs(UnmanagedType.U1)] bool isMatrix, SMath.Manager.Entry system, SMath.Manager.Entry jacob, ref SMath.Math.Store store)
        {
            SolveContext.isMatrix=isMatrix;
            SolveContext.system=system;
            SolveContext.store=store;
            SolveContext.jacob=jacob;
        }
        /// <summary>
        /// Writes n derivatives into dy; a vector state fills n entries from y, while a scalar
        /// state reads only y[0].
        /// </summary>
        public unsafe static void Functions(Int32 n, double t, double*y, double*dy)
        {
            SMath.Math.Store my=SolveContext.store;
            SMath.Manager.Entry ett = SolveContext.system;
            // Items[0] takes the time and Items[1] takes the state, and the system entry is reused
            // and overwritten on every call.
            ett.Items[0] = SMath.Manager.Entry.Create((new TDouble(t)).ToTerms());
            if (SolveContext.isMatrix)
            {
                TMatrix mm = new TMatrix((new TNumber[n, 1]));
                for (long i = 0; i < n; i++)
                {
                mm.unit.SetValue(new TNumber(*(y + i), 1), i, 0);
                }
                ett.Items[1] = SMath.Manager.Entry.Create((mm).ToTerms());
            }
            else
            {
                ett.Items[1] = SMath.Manager.Entry.Create((new TDouble(*y)).ToTerms());
            }
            // The result is cast to a matrix and its first n rows are read, so the system must
            // return at least n rows even for a scalar state.
            TMatrix vv = (TMatrix)Computation.NumericCalculation(ett, my);
            int i1 = 0;
            for (i1 = 0; i1 < n; i1++)
            *(dy + i1) = vv.unit[i1,0].obj.ToDouble();
            }
        }
    }
