/*
 * Drives the plug-in the way SMath Studio would. Each test defines y0 and D in a Store, builds the
 * worksheet call with Entry.Create and evaluates it through TryEvaluateExpression.
 * NumericCalculation then turns the returned terms back into a matrix of rows [t, y1..yN]. xUnit
 * makes a fresh instance for each test, so the constructor and Dispose wrap every test in one
 * Initialize and Dispose of the plug-in.
 */
using System;
using System.IO;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using Xunit;

namespace tests
{
	/// <summary>
	/// Drives lsoda.Plugin as SMath Studio does. One class, so the tests run one at a time: the
	/// solver's context and log.txt are shared.
	/// </summary>
	public class PluginTests : IDisposable
	{
		private readonly lsoda.Plugin plugin = new lsoda.Plugin();
		private readonly Store store = new Store();

		public PluginTests()
		{
			plugin.Initialize();
		}

		public void Dispose()
		{
			plugin.Dispose();
		}

		private static Term Operand(string text)
		{
			return new Term(text, TermType.Operand, 0);
		}

		/// <summary>
		/// The worksheet call lsoda(y0, t0, t1, n, D(t, y)).
		/// </summary>
		private static Entry Call(string y0, string t0, string t1, string n, int argsCount = 5)
		{
			// The terms are in reverse Polish order: D takes t and y, and lsoda takes the five
			// entries before it; any other argsCount gives a call the plug-in is expected to
			// decline.
			return Entry.Create(new[] { Operand(y0), Operand(t0), Operand(t1), Operand(n), Operand("t"), Operand("y"),
				new Term("D", TermType.Function, 2), new Term("lsoda", TermType.Function, argsCount) });
		}

		/// <summary>
		/// D(t, y) := -y, as a column of the state's length.
		/// </summary>
		private void Decay()
		{
			store["D"] = new Func<TValue[], TValue>(a =>
			{
				// A scalar state arrives as a plain number and a vector as a matrix; both give a
				// column of -y, so the exact solution is y0·e^(-t).
				double[] y = a[1] is TMatrix m ? m.unit.Cast<TNumber>().Select(u => u.obj.ToDouble()).ToArray() : new[] { a[1].ToDouble() };
				var dy = new TNumber[y.Length, 1];
				for (int i = 0; i < y.Length; i++)
					dy[i, 0] = new TNumber(-y[i], 1);
				return new TMatrix(dy);
			});
		}

		private TNumber[,] Evaluate(Entry call)
		{
			Entry result;
			Assert.True(plugin.TryEvaluateExpression(call, store, out result));
			// The result comes back as terms ending in mat, and only evaluating them rebuilds the
			// matrix.
			return ((TMatrix)Computation.NumericCalculation(result, store)).unit;
		}

		[Fact]
		public void InitializeRegistersAndLogsLsoda()
		{
			TermInfo info = Assert.Single(plugin.GetTermsHandled(new SessionProfile()));
			Assert.Equal("lsoda", info.Text);
			Assert.Equal(TermType.Function, info.Type);
			Assert.Equal(5, info.ArgsCount);
			Assert.Contains("lsoda(5)", File.ReadAllText(lsoda.Plugin.LogFile));
		}

		[Fact]
		public void SolvesAVectorStateAtEachTime()
		{
			store["y0"] = new TMatrix(new TNumber[,] { { new TNumber(1, 1) }, { new TNumber(2, 1) } });
			Decay();
			// With t from 0 to 1 in 10 steps there are 11 rows at k/10, each holding t, e^(-t) and
			// 2e^(-t), so the result is 11 by 3.
			TNumber[,] unit = Evaluate(Call("y0", "0", "1", "10"));
			Assert.Equal(11, unit.GetLength(0));
			Assert.Equal(3, unit.GetLength(1));
			for (int k = 0; k <= 10; k++)
			{
				double t = k / 10.0;
				Assert.Equal(t, unit[k, 0].obj.ToDouble(), 1e-12);
				Assert.Equal(Math.Exp(-t), unit[k, 1].obj.ToDouble(), 1e-6);
				Assert.Equal(2 * Math.Exp(-t), unit[k, 2].obj.ToDouble(), 1e-6);
			}
		}

		[Fact]
		public void SolvesAScalarState()
		{
			Decay();
			// The rows fall at t = 1, 1.5 and 2; starting from 3 at t = 1, the state at t = 2 is
			// 3e^(-1).
			TNumber[,] unit = Evaluate(Call("3", "1", "2", "2"));
			Assert.Equal(new[] { 3, 2 }, new[] { unit.GetLength(0), unit.GetLength(1) });
			Assert.Equal(1.5, unit[1, 0].obj.ToDouble(), 1e-12);
			Assert.Equal(3 * Math.Exp(-1), unit[2, 1].obj.ToDouble(), 1e-6);
		}

		[Fact]
		public void FailuresComeBackWithTheirMessageAndAreLogged()
		{
			// Evaluating the undefined k throws inside the right-hand side, and the test expects
			// that message to come through the solver unchanged.
			store["D"] = new Func<TValue[], TValue>(a => Computation.NumericCalculation(Entry.Create(new[] { Operand("k") }), store));
			Exception ex = Assert.Throws<Exception>(() => Evaluate(Call("1", "0", "1", "1")));
			Assert.Equal("k is not defined", ex.Message);

			// y' = y^2 from y(0) = 1 blows up at t = 1.
			store["D"] = new Func<TValue[], TValue>(a => new TMatrix(new[,] { { new TNumber(a[1].ToDouble() * a[1].ToDouble(), 1) } }));
			// The exact solution 1/(1-t) has no value at t = 1, so the solver is expected to fail
			// just before it.
			ex = Assert.Throws<Exception>(() => Evaluate(Call("1", "0", "2", "1")));
			Assert.StartsWith("lsoda failed at t = 0.99", ex.Message);

			// Each of the two failures is expected to add exactly one [ERROR] line to the log.
			Assert.Equal(2, File.ReadAllLines(lsoda.Plugin.LogFile).Count(l => l.Contains("[ERROR]")));
		}

		[Fact]
		public void OtherCallsAreNotHandled()
		{
			Decay();
			Entry result;
			Assert.False(plugin.TryEvaluateExpression(Call("1", "0", "1", "1", 4), store, out result));
			Assert.False(plugin.TryEvaluateExpression(Entry.Create(new[] { Operand("1"), new Term("rkfixed", TermType.Function, 1) }), store, out result));
			TNumber number = null;
			Assert.False(plugin.NumericEvaluation(new Term("lsoda", TermType.Function, 5), new TNumber[5], ref number));
		}

		[Fact]
		public void DisposeDeletesTheLog()
		{
			Assert.True(File.Exists(lsoda.Plugin.LogFile));
			// The class's Dispose calls plugin.Dispose again after this test.
			plugin.Dispose();
			Assert.False(File.Exists(lsoda.Plugin.LogFile));
		}
	}
}
