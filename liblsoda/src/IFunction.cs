/*
 * Declares members for evaluating a term numerically or an entry against a store, each reporting
 * success as a bool, plus term metadata.
 */
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using System.Runtime.InteropServices;

namespace liblsoda
{
    public interface IFunction
    {
        /// <summary>
        /// Marshals the bool result as a one-byte value when called across interop.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool NumericEvaluation(Term term, TNumber[] p, ref TNumber r);
        [return: MarshalAs(UnmanagedType.U1)]
        bool TryEvaluateExpression(Entry value, Store store, ref Entry result);

        TermInfo GetTermInfo(string lang);

        Term Info { get; }
    }
}
