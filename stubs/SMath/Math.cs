// Stand-in for SMath Studio's numbers, worksheet store and numeric evaluation (the host program
// is not rebuilt), with only the members this project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Manager;
using SMath.Math.Numeric;

namespace SMath.Math.Numeric
{
	/// <summary>
	/// A value that a number holds: a TDouble or a TMatrix.
	/// </summary>
	public abstract class TValue
	{
		public abstract double ToDouble();
		public abstract Term[] ToTerms();
	}

	public class TDouble : TValue
	{
		public double D;

		public TDouble(double d) { D = d; }

		public override double ToDouble() { return D; }

		public override Term[] ToTerms()
		{
			return new[] { new Term(D.ToString("R", CultureInfo.InvariantCulture), TermType.Operand, 0) };
		}
	}

	public class TMatrix : TValue
	{
		public TNumber[,] unit;

		public TMatrix(TNumber[,] unit) { this.unit = unit; }

		public override double ToDouble()
		{
			if (unit.Length != 1) throw new InvalidCastException("a matrix is not a number");
			return unit[0, 0].obj.ToDouble();
		}

		/// <summary>
		/// The elements row by row, then the row and column counts, then mat.
		/// </summary>
		public override Term[] ToTerms()
		{
			var terms = new List<Term>();
			foreach (TNumber number in unit)
				terms.AddRange(number.obj.ToTerms());
			terms.AddRange(new TDouble(unit.GetLength(0)).ToTerms());
			terms.AddRange(new TDouble(unit.GetLength(1)).ToTerms());
			terms.Add(new Term("mat", TermType.Function, unit.Length + 2));
			return terms.ToArray();
		}
	}

	public class TNumber
	{
		public TValue obj;

		/// <summary>
		/// The number a/b.
		/// </summary>
		public TNumber(double a, double b) { obj = new TDouble(a / b); }
	}
}

namespace SMath.Math
{
	/// <summary>
	/// The worksheet's definitions by name: a TValue for a variable, a Func&lt;TValue[], TValue&gt;
	/// over the evaluated arguments for a user function.
	/// </summary>
	public class Store : Dictionary<string, object> { }
}

namespace SMath.Math.Symbolic
{
	public static class Computation
	{
		public static TValue NumericCalculation(Entry entry, Store store)
		{
			TValue[] args = entry.Items.Select(item => NumericCalculation(item, store)).ToArray();
			double number;
			object value;
			if (entry.Type == TermType.Operand && double.TryParse(entry.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				return new TDouble(number);
			if (entry.Type == TermType.Function && entry.Text == "mat")
			{
				int cols = (int)args[args.Length - 1].ToDouble();
				var unit = new TNumber[(int)args[args.Length - 2].ToDouble(), cols];
				for (int i = 0; i < unit.Length; i++)
					unit[i / cols, i % cols] = new TNumber(args[i].ToDouble(), 1);
				return new TMatrix(unit);
			}
			if (!store.TryGetValue(entry.Text, out value))
				throw new Exception(string.Format("{0} is not defined", entry.Text));
			if (entry.Type == TermType.Function)
				return ((Func<TValue[], TValue>)value)(args);
			return (TValue)value;
		}
	}
}
