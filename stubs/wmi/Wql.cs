// Part of the WMI stand-in (not the product's code): the WQL that the code sends, evaluated over
// the repository. SELECT props FROM Class [WITHIN n] [WHERE ...] with =, <>, <, >, LIKE, ISA,
// IS [NOT] NULL, AND, OR, NOT and dotted properties of embedded objects; ASSOCIATORS OF {path}
// WHERE ResultClass = X / AssocClass = X. Comparisons ignore case and treat / and \ alike.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WmiStandIn
{
	internal sealed class WqlException : Exception
	{
		internal WqlException(string message) : base(message)
		{
		}
	}

	internal abstract class WqlExpr
	{
		internal abstract object Eval(WmiObject obj);
	}

	internal sealed class WqlQuery
	{
		internal string ClassName;
		internal List<string> Properties;
		internal double WithinSeconds;
		internal WqlExpr Where;

		// ASSOCIATORS OF only.
		internal bool IsAssociators;
		internal ObjectPath Source;
		internal string ResultClass;
		internal string AssocClass;
	}

	/// <summary>An object path such as \\HOST\root\cimv2:Win32_Process.Handle="1234".</summary>
	internal sealed class ObjectPath
	{
		internal string ClassName;
		internal readonly Dictionary<string, string> Keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		internal static ObjectPath Parse(string text)
		{
			text = text.Trim();
			int colon = text.IndexOf(':');
			int dot = text.IndexOf('.');
			if (colon >= 0 && (text.StartsWith(@"\\") || text.StartsWith("//") || dot < 0 || colon < dot))
			{
				text = text.Substring(colon + 1);
				dot = text.IndexOf('.');
			}

			var path = new ObjectPath { ClassName = (dot < 0 ? text : text.Substring(0, dot)).Trim() };
			if (dot >= 0)
			{
				var lexer = new WqlLexer(text.Substring(dot + 1));
				while (!lexer.AtEnd)
				{
					string name = lexer.Next().Text;
					lexer.Expect("=");
					path.Keys[name] = Wql.Text(lexer.Next().Value);
					if (!lexer.AtEnd)
					{
						lexer.Expect(",");
					}
				}
			}

			return path;
		}

		internal bool Matches(WmiObject obj) =>
			obj != null && string.Equals(obj.ClassName, ClassName, StringComparison.OrdinalIgnoreCase)
			&& Keys.All(k => Wql.Text(obj[k.Key]) == k.Value);
	}

	internal sealed class WqlToken
	{
		internal string Text;
		internal object Value;
		internal bool IsLiteral;
	}

	internal sealed class WqlLexer
	{
		private readonly List<WqlToken> _tokens = new List<WqlToken>();
		private int _pos;

		internal WqlLexer(string text)
		{
			int i = 0;
			while (i < text.Length)
			{
				char c = text[i];
				if (char.IsWhiteSpace(c))
				{
					i++;
				}
				else if (c == '\'' || c == '"')
				{
					// A backslash escapes the character after it, so a path's backslashes must be doubled.
					var sb = new StringBuilder();
					for (i++; i < text.Length && text[i] != c; i++)
					{
						if (text[i] == '\\' && i + 1 < text.Length)
						{
							i++;
						}

						sb.Append(text[i]);
					}

					if (i++ >= text.Length)
					{
						throw new WqlException("Unterminated string in query");
					}

					_tokens.Add(new WqlToken { Text = sb.ToString(), Value = sb.ToString(), IsLiteral = true });
				}
				else if (c == '{')
				{
					int start = ++i;
					char quote = '\0';
					for (; i < text.Length && (quote != '\0' || text[i] != '}'); i++)
					{
						if (quote != '\0' && text[i] == '\\')
						{
							i++;
						}
						else if (text[i] == '\'' || text[i] == '"')
						{
							quote = quote == text[i] ? '\0' : quote == '\0' ? text[i] : quote;
						}
					}

					_tokens.Add(new WqlToken { Text = "{", Value = text.Substring(start, Math.Min(i, text.Length) - start) });
					i++;
				}
				else if (char.IsLetterOrDigit(c) || c == '_' || c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1]))
				{
					int start = i++;
					while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.'))
					{
						i++;
					}

					string word = text.Substring(start, i - start);
					bool number = double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
					_tokens.Add(new WqlToken { Text = word, Value = number ? (object)d : word, IsLiteral = number });
				}
				else
				{
					string op = i + 1 < text.Length && new[] { "<>", "!=", "<=", ">=" }.Contains(text.Substring(i, 2))
						? text.Substring(i, 2)
						: c.ToString();
					_tokens.Add(new WqlToken { Text = op });
					i += op.Length;
				}
			}
		}

		internal bool AtEnd => _pos >= _tokens.Count;

		internal WqlToken Peek => AtEnd ? null : _tokens[_pos];

		internal WqlToken Next() => AtEnd ? throw new WqlException("Unexpected end of query") : _tokens[_pos++];

		internal bool Accept(string word)
		{
			if (!AtEnd && !Peek.IsLiteral && string.Equals(Peek.Text, word, StringComparison.OrdinalIgnoreCase))
			{
				_pos++;
				return true;
			}

			return false;
		}

		internal void Expect(string word)
		{
			if (!Accept(word))
			{
				throw new WqlException("Expected '" + word + "' near '" + Peek?.Text + "'");
			}
		}
	}

	internal static class Wql
	{
		/// <summary>A value as WQL compares it: invariant text, lower case, / as \.</summary>
		internal static string Text(object value)
		{
			switch (value)
			{
				case null: return null;
				case bool b: return b ? "true" : "false";
				case WmiObject o: return o.RelativePath.ToLowerInvariant();
				case string s: return s.ToLowerInvariant().Replace('/', '\\');
				case Array a: return "[" + string.Join(",", a.Cast<object>().Select(Text)) + "]";
				default: return Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();
			}
		}

		internal static WqlQuery Parse(string text)
		{
			var lexer = new WqlLexer(text);
			var query = new WqlQuery();
			if (lexer.Accept("ASSOCIATORS"))
			{
				lexer.Expect("OF");
				WqlToken source = lexer.Next();
				if (source.Text != "{")
				{
					throw new WqlException("Expected {object path}");
				}

				query.IsAssociators = true;
				query.Source = ObjectPath.Parse((string)source.Value);
				if (lexer.Accept("WHERE"))
				{
					while (!lexer.AtEnd)
					{
						string name = lexer.Next().Text;
						lexer.Expect("=");
						string value = lexer.Next().Text;
						if (name.Equals("ResultClass", StringComparison.OrdinalIgnoreCase))
						{
							query.ResultClass = value;
						}
						else if (name.Equals("AssocClass", StringComparison.OrdinalIgnoreCase))
						{
							query.AssocClass = value;
						}
						else
						{
							// Real WQL also takes qualifiers such as Role, ResultRole,
							// ClassDefsOnly and RequiredQualifier, which are rejected here.
							throw new WqlException("Unsupported ASSOCIATORS OF qualifier " + name);
						}
					}
				}

				return query;
			}

			lexer.Expect("SELECT");
			if (!lexer.Accept("*"))
			{
				query.Properties = new List<string> { lexer.Next().Text };
				while (lexer.Accept(","))
				{
					query.Properties.Add(lexer.Next().Text);
				}
			}

			lexer.Expect("FROM");
			query.ClassName = lexer.Next().Text;
			if (lexer.Accept("WITHIN"))
			{
				query.WithinSeconds = Convert.ToDouble(lexer.Next().Value, CultureInfo.InvariantCulture);
			}

			if (lexer.Accept("WHERE"))
			{
				query.Where = ParseOr(lexer);
			}

			// Event query clauses that real WQL has, such as GROUP WITHIN, BY and HAVING, end up
			// here as unexpected words.
			if (!lexer.AtEnd)
			{
				throw new WqlException("Unexpected '" + lexer.Peek.Text + "' in query");
			}

			return query;
		}

		/// <summary>Runs a SELECT or ASSOCIATORS OF query over one namespace of the repository.</summary>
		internal static List<WmiObject> Execute(WmiRepository repository, string ns, string text)
		{
			WqlQuery query = Parse(text);
			if (query.IsAssociators)
			{
				return Associators(repository, ns, query);
			}

			// Only elements named exactly after the class are searched; real WMI also returns
			// instances of subclasses and rejects an unknown class, where this gives an empty
			// list.
			return repository.Instances(ns, query.ClassName)
				.Where(o => Matches(query.Where, o))
				.Select(o => o.Project(query.Properties))
				.ToList();
		}

		internal static bool Matches(WqlExpr where, WmiObject obj) => where == null || where.Eval(obj) is true;

		/// <summary>
		/// Follows each association instance with a reference to the source object to the object at
		/// its other end.
		/// </summary>
		private static List<WmiObject> Associators(WmiRepository repository, string ns, WqlQuery query)
		{
			List<WmiObject> all = repository.Instances(ns).ToList();
			var result = new List<WmiObject>();
			foreach (WmiObject assoc in all)
			{
				if (query.AssocClass != null && !assoc.ClassName.Equals(query.AssocClass, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				List<ObjectPath> refs = assoc.Properties.Where(p => p.IsReference)
					.Select(p => ObjectPath.Parse(Convert.ToString(p.Value, CultureInfo.InvariantCulture))).ToList();
				ObjectPath self = refs.FirstOrDefault(r => SamePath(r, query.Source));
				if (self == null)
				{
					continue;
				}

				foreach (ObjectPath other in refs.Where(r => r != self))
				{
					WmiObject target = all.FirstOrDefault(other.Matches);
					if (target != null && !result.Contains(target)
					    && (query.ResultClass == null || target.ClassName.Equals(query.ResultClass, StringComparison.OrdinalIgnoreCase)))
					{
						result.Add(target);
					}
				}
			}

			return result;
		}

		private static bool SamePath(ObjectPath a, ObjectPath b) =>
			a.ClassName.Equals(b.ClassName, StringComparison.OrdinalIgnoreCase)
			&& a.Keys.Count == b.Keys.Count && a.Keys.All(k => b.Keys.TryGetValue(k.Key, out string v) && v == k.Value);

		private static WqlExpr ParseOr(WqlLexer lexer)
		{
			WqlExpr left = ParseAnd(lexer);
			while (lexer.Accept("OR"))
			{
				left = new Logical(left, ParseAnd(lexer), false);
			}

			return left;
		}

		private static WqlExpr ParseAnd(WqlLexer lexer)
		{
			WqlExpr left = ParseNot(lexer);
			while (lexer.Accept("AND"))
			{
				left = new Logical(left, ParseNot(lexer), true);
			}

			return left;
		}

		private static WqlExpr ParseNot(WqlLexer lexer)
		{
			if (lexer.Accept("NOT"))
			{
				return new Not(ParseNot(lexer));
			}

			if (lexer.Accept("("))
			{
				WqlExpr inner = ParseOr(lexer);
				lexer.Expect(")");
				return inner;
			}

			WqlExpr left = ParseOperand(lexer);
			if (lexer.Accept("IS"))
			{
				bool negate = lexer.Accept("NOT");
				lexer.Expect("NULL");
				return new Compare(left, negate ? "<>" : "=", null);
			}

			string op = lexer.Next().Text.ToUpperInvariant();
			if (!new[] { "=", "<>", "!=", "<", ">", "<=", ">=", "LIKE", "ISA" }.Contains(op))
			{
				throw new WqlException("Unsupported operator " + op);
			}

			return new Compare(left, op == "!=" ? "<>" : op, ParseOperand(lexer));
		}

		private static WqlExpr ParseOperand(WqlLexer lexer)
		{
			WqlToken token = lexer.Next();
			if (token.IsLiteral)
			{
				return new Literal(token.Value);
			}

			switch (token.Text.ToUpperInvariant())
			{
				case "TRUE": return new Literal(true);
				case "FALSE": return new Literal(false);
				case "NULL": return new Literal(null);
				default: return new PropertyRef(token.Text);
			}
		}

		private sealed class Literal : WqlExpr
		{
			private readonly object _value;

			internal Literal(object value) => _value = value;

			internal override object Eval(WmiObject obj) => _value;
		}

		private sealed class PropertyRef : WqlExpr
		{
			private readonly string[] _path;

			internal PropertyRef(string path) => _path = path.Split('.');

			/// <summary>
			/// System properties such as __CLASS, __PATH and __RELPATH are not stored, so a
			/// reference to one gives null, unlike real WMI, where every object has them.
			/// </summary>
			internal override object Eval(WmiObject obj)
			{
				object value = obj;
				foreach (string name in _path)
				{
					value = (value as WmiObject)?[name];
				}

				return value;
			}
		}

		private sealed class Logical : WqlExpr
		{
			private readonly WqlExpr _left, _right;
			private readonly bool _and;

			internal Logical(WqlExpr left, WqlExpr right, bool and)
			{
				_left = left;
				_right = right;
				_and = and;
			}

			internal override object Eval(WmiObject obj) =>
				_and ? Matches(_left, obj) && Matches(_right, obj) : Matches(_left, obj) || Matches(_right, obj);
		}

		private sealed class Not : WqlExpr
		{
			private readonly WqlExpr _inner;

			internal Not(WqlExpr inner) => _inner = inner;

			internal override object Eval(WmiObject obj) => !Matches(_inner, obj);
		}

		private sealed class Compare : WqlExpr
		{
			private readonly WqlExpr _left, _right;
			private readonly string _op;

			internal Compare(WqlExpr left, string op, WqlExpr right)
			{
				_left = left;
				_op = op;
				_right = right ?? new Literal(null);
			}

			internal override object Eval(WmiObject obj)
			{
				object left = _left.Eval(obj), right = _right.Eval(obj);
				if (_right is Literal && right == null)
				{
					// IS NULL / IS NOT NULL
					return (left == null) == (_op == "=");
				}

				string l = Text(left), r = Text(right);
				switch (_op)
				{
					case "=": return l == r;
					case "<>": return l != r;
				}

				if (left == null || right == null)
				{
					return false;
				}

				switch (_op)
				{
					// Only the exact class matches, where real ISA also accepts a subclass, such
					// as Win32_Process for ISA 'CIM_Process'.
					case "ISA": return left is WmiObject o && o.ClassName.Equals((string)right, StringComparison.OrdinalIgnoreCase);
					case "LIKE": return Like(l, r);
				}

				int order = double.TryParse(l, NumberStyles.Float, CultureInfo.InvariantCulture, out double ln)
				            && double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out double rn)
					? ln.CompareTo(rn)
					: string.CompareOrdinal(l, r);
				switch (_op)
				{
					case "<": return order < 0;
					case ">": return order > 0;
					case "<=": return order <= 0;
					default: return order >= 0;
				}
			}

			/// <summary>% is any run, _ one character, [..] a set; everything else is literal.</summary>
			private static bool Like(string value, string pattern)
			{
				var regex = new StringBuilder("^");
				for (int i = 0; i < pattern.Length; i++)
				{
					char c = pattern[i];
					int close = c == '[' ? pattern.IndexOf(']', i + 1) : -1;
					if (c == '%')
					{
						regex.Append(".*");
					}
					else if (c == '_')
					{
						regex.Append('.');
					}
					else if (close > i)
					{
						string set = pattern.Substring(i + 1, close - i - 1);
						regex.Append('[').Append(set.StartsWith("^") ? "^" + Regex.Escape(set.Substring(1)) : Regex.Escape(set)).Append(']');
						i = close;
					}
					else
					{
						regex.Append(Regex.Escape(c.ToString()));
					}
				}

				return Regex.IsMatch(value, regex.Append('$').ToString(), RegexOptions.Singleline);
			}
		}
	}
}
