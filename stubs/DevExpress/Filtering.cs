// Stand-in for DevExpress criteria: "[Property] = value" and Or, evaluated on objects.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DevExpress.Data.Filtering {
    public abstract class CriteriaOperator {
        public abstract bool Fit(object obj);
        /// <summary>Parses "Property = value" or "[Property] = value", where value is ?, 'text', True, False or a number.</summary>
        public static CriteriaOperator Parse(string criteria, params object[] parameters) {
            // This stub parses one equality comparison only and throws ArgumentException on
            // anything else, such as And, < or functions, which DevExpress's Parse accepts; a ?
            // here always takes parameters[0].
            Match match = Regex.Match(criteria, @"^\s*\[?(\w+)\]?\s*=\s*(.*?)\s*$");
            if (!match.Success) throw new ArgumentException("Cannot parse criteria: " + criteria);
            string text = match.Groups[2].Value;
            object value = text == "?" ? parameters[0]
                : text.StartsWith("'") ? text.Trim('\'').Replace("''", "'")
                : bool.TryParse(text, out bool flag) ? flag
                : (object)int.Parse(text, CultureInfo.InvariantCulture);
            return new BinaryOperator(match.Groups[1].Value, value);
        }
        public static CriteriaOperator Or(params CriteriaOperator[] operands) => new GroupOperator(operands);
    }

    public class BinaryOperator : CriteriaOperator {
        public string PropertyName { get; }
        public object Value { get; }
        public BinaryOperator(string propertyName, object value) {
            PropertyName = propertyName;
            Value = value;
        }
        public override bool Fit(object obj) {
            object actual = obj.GetType().GetProperty(PropertyName)?.GetValue(obj);
            if (actual == null || Value == null) return actual == Value;
            return Equals(actual, Value is IConvertible && actual is IConvertible ? Convert.ChangeType(Value, actual.GetType(), CultureInfo.InvariantCulture) : Value);
        }
        public override string ToString() => $"[{PropertyName}] = " + (Value is string s ? $"'{s.Replace("'", "''")}'" : Convert.ToString(Value, CultureInfo.InvariantCulture));
    }

    public class GroupOperator : CriteriaOperator {
        readonly CriteriaOperator[] operands;
        public GroupOperator(params CriteriaOperator[] operands) { this.operands = operands; }
        public override bool Fit(object obj) => operands.Any(o => o.Fit(obj));
        public override string ToString() => string.Join(" Or ", operands.Select(o => $"({o})"));
    }
}
