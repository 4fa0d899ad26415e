// Stand-in for SMath Studio's plug-in API (the host program is not rebuilt): terms, expression
// trees and the plug-in interfaces, with only the members this project calls.
using System;
using System.Collections.Generic;
using SMath.Math;
using SMath.Math.Numeric;

namespace SMath.Manager
{
	public enum TermType { Operand, Function }

	public class Term
	{
		public string Text;
		public TermType Type;
		public int ArgsCount;

		public Term(string text, TermType type, int argsCount)
		{
			Text = text;
			Type = type;
			ArgsCount = argsCount;
		}
	}

	public class TermInfo : Term
	{
		public string Description;

		public TermInfo(string text, TermType type, int argsCount, string description) : base(text, type, argsCount)
		{
			Description = description;
		}
	}

	/// <summary>
	/// An expression tree: the term and, for a function, one entry per argument.
	/// </summary>
	public class Entry : Term
	{
		public List<Entry> Items = new List<Entry>();

		public Entry(Term term) : base(term.Text, term.Type, term.ArgsCount) { }

		/// <summary>
		/// Builds the tree from terms in reverse Polish order: each term takes its ArgsCount
		/// preceding entries as its Items.
		/// </summary>
		public static Entry Create(Term[] terms)
		{
			var stack = new Stack<Entry>();
			foreach (Term term in terms)
			{
				var entry = new Entry(term);
				for (int i = 0; i < term.ArgsCount; i++)
					entry.Items.Insert(0, stack.Pop());
				stack.Push(entry);
			}
			return stack.Pop();
		}
	}

	public class SessionProfile { }

	public interface IPluginHandleEvaluation
	{
		void Initialize();
		TermInfo[] GetTermsHandled(SessionProfile sessionProfile);
	}

	public interface IPluginLowLevelEvaluationFast
	{
		bool TryEvaluateExpression(Entry value, Store context, out Entry result);
	}

	public interface IPluginMathNumericEvaluation
	{
		bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
	}
}
