// Plain stand-in for Lotus Notes/Domino (a host program; not served) holding its data in memory,
// written from the callers in ZentaTor.MessagingSystemCollaboration.LotusObjects: a small evaluator for exactly
// the Notes selection formulas they write, e.g.
//   Form='Person'
//   SELECT @Contains(Type; "Person") & @Contains(FullName;"CN=...")
//   SELECT @Contains( Type; 'Person' ) & ( @Ends( OfficePhoneNumber; '123' ) | @Ends( ... ) )
//   SELECT @Contains( Type; 'Person' ) & @Begins( @LowerCase(LastName); 'o\'n' )
//   SELECT @Contains(Form;'Appointment') & (StartDate<=@Date(y;m;d)) & ... (EndTime>=@Time(h;m;s))
// Strings are quoted with ' or " and escape with \. A field is its text ("" when missing); compared
// with @Date it counts by its date, with @Time by its time of day.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Domino
{
    internal class Formula
    {
        private static readonly Regex _Token = new Regex(
            @"\s*(?:(?<s>'(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*"")|(?<n>\d+)|(?<w>@?[A-Za-z_]\w*)|(?<o><=|>=|!=|[()&|!=<>;]))");

        private readonly List<string> _Tokens = new List<string>();
        private int _Next;

        public static Func<Document, bool> Parse(string formula)
        {
            Formula parser = new Formula(formula);
            if (parser._Peek == "SELECT")
                parser._Next++;
            Func<Document, object> expression = parser._Or();
            if (parser._Next != parser._Tokens.Count)
                throw new NotSupportedException("Formula not understood by the Domino stand-in: " + formula);
            return doc => { object value = expression(doc); return value is bool && (bool)value; };
        }

        private Formula(string formula)
        {
            int at = 0;
            for (Match m = _Token.Match(formula); m.Success && m.Index == at; m = m.NextMatch())
            {
                _Tokens.Add(m.Value.Trim());
                at = m.Index + m.Length;
            }
            if (formula.Substring(at).Trim() != "")
                throw new NotSupportedException("Formula not understood by the Domino stand-in: " + formula);
        }

        private string _Peek { get { return _Next < _Tokens.Count ? _Tokens[_Next] : null; } }

        private string _Take(string expected = null)
        {
            string token = _Peek;
            if (token == null || (expected != null && token != expected))
                throw new NotSupportedException("Formula: expected " + (expected ?? "more") + " at token " + _Next);
            _Next++;
            return token;
        }

        private Func<Document, object> _Or()
        {
            Func<Document, object> left = _And();
            while (_Peek == "|")
            {
                _Take();
                Func<Document, object> l = left, right = _And();
                left = doc => (bool)l(doc) || (bool)right(doc);
            }
            return left;
        }

        private Func<Document, object> _And()
        {
            Func<Document, object> left = _Compare();
            while (_Peek == "&")
            {
                _Take();
                Func<Document, object> l = left, right = _Compare();
                left = doc => (bool)l(doc) && (bool)right(doc);
            }
            return left;
        }

        private Func<Document, object> _Compare()
        {
            Func<Document, object> left = _Unary();
            string op = _Peek;
            if (op != "=" && op != "!=" && op != "<" && op != ">" && op != "<=" && op != ">=")
                return left;
            _Take();
            Func<Document, object> right = _Unary();
            return doc =>
            {
                int? c = _CompareValues(left(doc), right(doc));
                return c != null && (op == "=" ? c == 0 : op == "!=" ? c != 0 : op == "<" ? c < 0
                    : op == ">" ? c > 0 : op == "<=" ? c <= 0 : c >= 0);
            };
        }

        private Func<Document, object> _Unary()
        {
            if (_Peek == "!")
            {
                _Take();
                Func<Document, object> operand = _Unary();
                return doc => !(bool)operand(doc);
            }
            string token = _Take();
            if (token == "(")
            {
                Func<Document, object> inner = _Or();
                _Take(")");
                return inner;
            }
            if (token[0] == '\'' || token[0] == '"')
            {
                string text = Regex.Replace(token.Substring(1, token.Length - 2), @"\\(.)", "$1");
                return doc => text;
            }
            if (char.IsDigit(token[0]))
            {
                int number = int.Parse(token);
                return doc => number;
            }
            // Every field is read as its text here, while a Notes item keeps its type (number,
            // date, text list) and compares as such.
            if (token[0] != '@')
                return doc => doc.Text(token);

            List<Func<Document, object>> args = new List<Func<Document, object>>();
            _Take("(");
            while (_Peek != ")")
            {
                if (args.Count > 0) _Take(";");
                args.Add(_Or());
            }
            _Take(")");
            Func<Document, int, string> s = (doc, i) => (string)args[i](doc);
            Func<Document, int, int> n = (doc, i) => (int)args[i](doc);
            switch (token.ToLowerInvariant())
            {
                case "@contains": return doc => s(doc, 0).Contains(s(doc, 1));
                case "@begins": return doc => s(doc, 0).StartsWith(s(doc, 1), StringComparison.Ordinal);
                case "@ends": return doc => s(doc, 0).EndsWith(s(doc, 1), StringComparison.Ordinal);
                case "@lowercase": return doc => s(doc, 0).ToLowerInvariant();
                case "@date": return doc => new DateTime(n(doc, 0), n(doc, 1), n(doc, 2));
                case "@time": return doc => new TimeSpan(n(doc, 0), n(doc, 1), n(doc, 2));
            }
            // Only the six functions above are known in this stub, whereas Notes evaluates its
            // whole @function set.
            throw new NotSupportedException("Formula function not known to the Domino stand-in: " + token);
        }

        /// <summary>
        /// Null when the two cannot be compared, e.g. a field with no date against @Date.
        /// </summary>
        private static int? _CompareValues(object a, object b)
        {
            if (a is string && !(b is string))
            {
                int? reversed = _CompareValues(b, a);
                return -reversed;
            }
            DateTime when;
            if (a is DateTime || a is TimeSpan)
            {
                if (!(b is string) || !DateTime.TryParse((string)b, CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
                    return null;
                return a is DateTime ? ((DateTime)a).CompareTo(when.Date) : ((TimeSpan)a).CompareTo(when.TimeOfDay);
            }
            if (a is int && b is int)
                return ((int)a).CompareTo((int)b);
            return a is string && b is string ? string.CompareOrdinal((string)a, (string)b) : (int?)null;
        }
    }
}
