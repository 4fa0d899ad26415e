/*
 * Lets native code evaluate an SMath system of derivatives: Init keeps the flag, expressions and
 * store in static fields that Functions reads, so Init must come first. Functions puts t and y
 * into the system's first two items, evaluates it and copies n results into dy.
 */
using System;
using System.IO;
using SMath.Math.Numeric;
using SMath.Math;
using SMath.Math.Symbolic;
using SMath.Manager;
using System.Runtime.InteropServices;
namespace liblsoda
{
    public class SolveContext
    {
        public static bool isMatrix=false;
        public static Entry system;
        public static Entry jacob;
        public static Store store;
        public static void Init([MarshalAs(UnmanagedType.U1)] bool isMatrix, Entry system, Entry jacob, ref Store store)
        {
            SolveContext.isMatrix=isMatrix;
            SolveContext.system=system;
            SolveContext.store=store;
            SolveContext.jacob=jacob;
        }
        public unsafe static void Functions(Int32 n, double t, double*y, double*dy)
        {
            SolveContext.system.Items[0] = Entry.Create(new TDouble(t).ToTerms());
            if (SolveContext.isMatrix)
            {
                // In matrix mode the state is passed as an n-by-1 column built from y.
                TMatrix state = new TMatrix(new TNumber[n, 1]);
                for (int i = 0; i < n; i++)
                {
                    state.unit[i, 0] = new TNumber(y[i], 1);
                }
                SolveContext.system.Items[1] = Entry.Create(state.ToTerms());
            }
            else
            {
                // The scalar case passes only y[0].
                SolveContext.system.Items[1] = Entry.Create(new TDouble(*y).ToTerms());
            }
            // In both modes the result is cast to a matrix and read as n rows of one column.
            TMatrix derivatives = (TMatrix)Computation.NumericCalculation(SolveContext.system, SolveContext.store);
            for (int i = 0; i < n; i++)
                dy[i] = derivatives.unit[i, 0].obj.ToDouble();
            }
        }
    }
