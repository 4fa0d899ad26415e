/*
 * Keeps the solver's inputs in static fields that Init sets together, so they are shared
 * process-wide and hold the values from the latest call.
 */
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using System.Runtime.InteropServices;

namespace liblsoda
{
    /// <summary>
    /// Def del solver
    /// </summary>
    public class SolveContext
    {

        public static bool isMatrix;
        public static Entry system;
        public static Entry jacob;
        public static Store store;


        /// <summary>
        /// Parameter isMatrix is marshalled as a one-byte value.
        /// </summary>
        public static void Init([MarshalAs(UnmanagedType.U1)] bool isMatrix, Entry system, Entry jacob, ref Store store)
        {

            SolveContext.isMatrix = isMatrix;
            SolveContext.system = system;
            SolveContext.jacob = jacob;
            SolveContext.store = store;

        }

    }
}
