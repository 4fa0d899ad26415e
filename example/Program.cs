using System;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace example
{
	/// <summary>
	/// Does SMath Studio's part: loads the plug-in and evaluates a worksheet's
	/// lsoda(y0, 0, 0.4, 4, D(t, y)) for the stiff Robertson kinetics.
	/// </summary>
	class Program
	{
		static TNumber N(double value)
		{
			return new TNumber(value, 1);
		}

		static void Main()
		{
			var plugin = new lsoda.Plugin();
			plugin.Initialize();
			foreach (TermInfo info in plugin.GetTermsHandled(new SessionProfile()))
				Console.WriteLine("{0}({1}) - {2}", info.Text, info.ArgsCount, info.Description);

			// y0 := [1; 0; 0] and D(t, y) := [-0.04 y1 + 1e4 y2 y3; 0.04 y1 - 1e4 y2 y3 - 3e7 y2^2; 3e7 y2^2]
			var store = new Store();
			store["y0"] = new TMatrix(new TNumber[,] { { N(1) }, { N(0) }, { N(0) } });
			store["D"] = new Func<TValue[], TValue>(a =>
			{
				TNumber[,] y = ((TMatrix)a[1]).unit;
				double y1 = y[0, 0].obj.ToDouble(), y2 = y[1, 0].obj.ToDouble(), y3 = y[2, 0].obj.ToDouble();
				double r1 = 0.04 * y1 - 1e4 * y2 * y3, r3 = 3e7 * y2 * y2;
				return new TMatrix(new TNumber[,] { { N(-r1) }, { N(r1 - r3) }, { N(r3) } });
			});

			Entry call = Entry.Create(new[] {
				new Term("y0", TermType.Operand, 0), new Term("0", TermType.Operand, 0),
				new Term("0.4", TermType.Operand, 0), new Term("4", TermType.Operand, 0),
				new Term("t", TermType.Operand, 0), new Term("y", TermType.Operand, 0),
				new Term("D", TermType.Function, 2), new Term("lsoda", TermType.Function, 5) });
			Entry result;
			plugin.TryEvaluateExpression(call, store, out result);

			TNumber[,] unit = ((TMatrix)Computation.NumericCalculation(result, store)).unit;
			for (int k = 0; k < unit.GetLength(0); k++)
			{
				for (int i = 0; i < unit.GetLength(1); i++)
					Console.Write("{0,14:G6}", unit[k, i].obj.ToDouble());
				Console.WriteLine();
			}
			plugin.Dispose();
		}
	}
}
