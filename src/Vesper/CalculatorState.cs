/*
 * Keeps a calculator's typed expression and display text, and updates them one key name at a time.
 * Key names become single display symbols appended to the expression, capped at 80 characters.
 * Equals runs a nested recursive-descent parser over the whole expression. It shows either the
 * formatted result or the ArithmeticException message. After an evaluation, an operator key
 * continues from the stored result, while any other accepted key starts a fresh expression.
 */
using System;
using System.Globalization;

namespace Vesper
{
    public sealed class CalculatorState
    {
        /// <summary>
        /// Set by Equals and cleared by the next accepted key, which decides whether that key
        /// carries the result forward.
        /// </summary>
        private bool evaluated;
        /// <summary>
        /// Holds the formatted result of the last successful Equals, or null after an error, Clear
        /// or Delete. An operator pressed after an error therefore starts from an empty expression.
        /// </summary>
        private string previousValue;

        public string Expression { get; private set; } = "";
        public string Readout { get; private set; } = "0";
        public bool IsEvaluated => evaluated;

        public void Press(string key)
        {
            if (key == "Clear") { Expression = ""; Readout = "0"; evaluated = false; previousValue = null; return; }
            // Each key appends one character, but a carried-over result can be several characters
            // long, and Delete removes only its last one.
            if (key == "Delete") { if (Expression.Length > 0) Expression = Expression[..^1]; evaluated = false; previousValue = null; Readout = Expression.Length == 0 ? "0" : ""; return; }
            if (key == "Equals")
            {
                if (Expression.Length == 0) return;
                // G15 invariant formatting can produce an ASCII minus ("-5") or exponent form
                // ("1E+20"). Unary accepts both, so the result can be continued.
                try { var result = new Parser(Expression).Evaluate(); previousValue = result.ToString("G15", CultureInfo.InvariantCulture); Readout = previousValue; }
                catch (ArithmeticException error) { previousValue = null; Readout = error.Message; }
                evaluated = true; return;
            }
            string symbol = key switch
            {
                "Add" => "+", "Subtract" => "−", "Multiply" => "×", "Divide" => "÷",
                "Open" => "(", "Close" => ")", "Sqrt" => "√",
                _ when key != null && key.Length == 1 && key[0] >= '0' && key[0] <= '9' => key,
                _ => null
            };
            if (symbol is null) return;
            if (evaluated)
            {
                bool continues = key is "Add" or "Subtract" or "Multiply" or "Divide";
                // Example: after "2+3×4" evaluates to 14, pressing Add gives "14+". Pressing 7
                // instead gives "7".
                Expression = continues && previousValue is not null ? previousValue : "";
                evaluated = false;
            }
            // The length cap is checked after a carried-over result replaces the expression.
            if (Expression.Length >= 80) return;
            Expression += symbol;
            Readout = "";
        }

        /// <summary>
        /// Sum handles + and −, Product handles × and ÷, and Unary handles signs, √, brackets and
        /// numbers, each looping left to right. For example, "2+3×4": Sum takes 2, then Product
        /// gives 3×4=12, for 14.
        /// </summary>
        private sealed class Parser
        {
            private readonly string text;
            private int index;
            public Parser(string text) => this.text = text;
            public double Evaluate()
            {
                double value = Sum();
                // Catches input left unconsumed, such as "2(3", where parsing stops at '('.
                if (index != text.Length) throw new ArithmeticException("Check expression");
                if (double.IsInfinity(value) || double.IsNaN(value)) throw new ArithmeticException("Out of range");
                return value;
            }
            private bool Take(char token) { if (index >= text.Length || text[index] != token) return false; index++; return true; }
            private double Sum()
            {
                double value = Product();
                while (true)
                {
                    if (Take('+')) value += Product();
                    else if (Take('−') || Take('-')) value -= Product();
                    else return value;
                }
            }
            private double Product()
            {
                double value = Unary();
                while (true)
                {
                    if (Take('×')) value *= Unary();
                    else if (Take('÷')) { double divisor = Unary(); if (divisor == 0) throw new ArithmeticException("Divide by zero"); value /= divisor; }
                    else return value;
                }
            }
            private double Unary()
            {
                if (Take('−') || Take('-')) return -Unary();
                if (Take('+')) return Unary();
                // √ applies only to the next unary term, so "√4×2" is 2×2=4.
                if (Take('√')) { double radicand = Unary(); if (radicand < 0) throw new ArithmeticException("Invalid root"); return Math.Sqrt(radicand); }
                if (Take('('))
                {
                    double bracketed = Sum();
                    if (!Take(')')) throw new ArithmeticException("Close bracket");
                    return bracketed;
                }
                int start = index;
                while (index < text.Length && (char.IsDigit(text[index]) || text[index] == '.')) index++;
                if (index == start) throw new ArithmeticException("Check expression");
                // Lets exponent-form results such as "1E+20" or "1E-7" parse as a single number.
                if (Take('E')) { if (!Take('-')) Take('+'); while (index < text.Length && char.IsDigit(text[index])) index++; }
                // Fails on digit runs such as "1.2.3", or an exponent with no digits such as "1E".
                if (!double.TryParse(text[start..index], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) throw new ArithmeticException("Check expression");
                return value;
            }
        }
    }
}
