// Stand-in for the Jace expression engine: parses Jace formula syntax and hands the evaluation on to DynamicExpresso.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DynamicExpresso;

namespace Jace
{
    /// <summary>
    /// Jace syntax: numbers, variables (case-insensitive), + - * / % ^ (power, right-associative),
    /// unary minus, parentheses, the constants e and pi and the functions sin, cos, tan, asin, acos,
    /// atan, sqrt, abs, loge, log10, logn, floor, ceiling, truncate, round, max, min and if.
    /// The formula is rewritten as a C# expression over double parameters and evaluated there.
    /// </summary>
    public class CalculationEngine
    {
        private static readonly Dictionary<string, string> unaryFunctions = new Dictionary<string, string>
        {
            { "sin", "Math.Sin" }, { "cos", "Math.Cos" }, { "tan", "Math.Tan" },
            { "asin", "Math.Asin" }, { "acos", "Math.Acos" }, { "atan", "Math.Atan" },
            { "sqrt", "Math.Sqrt" }, { "abs", "Math.Abs" }, { "loge", "Math.Log" }, { "log10", "Math.Log10" },
            { "floor", "Math.Floor" }, { "ceiling", "Math.Ceiling" }, { "truncate", "Math.Truncate" }, { "round", "Math.Round" }
        };

        private readonly Interpreter interpreter = new Interpreter();

        public double Calculate(string formulaText)
        {
            return Calculate(formulaText, new Dictionary<string, double>());
        }

        public double Calculate(string formulaText, IDictionary<string, double> variables)
        {
            if (string.IsNullOrEmpty(formulaText))
                throw new ArgumentNullException(nameof(formulaText));
            if (variables == null)
                throw new ArgumentNullException(nameof(variables));

            // Variable names are lowercased here as in Jace, but a variable named e or pi is not
            // refused; Jace's engine throws an ArgumentException for such reserved names, while
            // here the constant wins and the variable's value is never read.
            var values = new Dictionary<string, double>();
            foreach (var v in variables)
                values[v.Key.ToLowerInvariant()] = v.Value;

            // Each call tokenizes, translates and evaluates the formula anew, whereas Jace's
            // parameterless engine compiles a formula once and caches it for later calls with the
            // same text.
            var translation = new Translation(formulaText, values);
            string expression = translation.Translate();
            return interpreter.Eval<double>(expression, translation.Parameters.ToArray());
        }

        /// <summary>Recursive-descent parse of one formula into C# text; numbers and variables become parameters.</summary>
        private sealed class Translation
        {
            private readonly List<string> tokens = new List<string>();
            private readonly IDictionary<string, double> variables;
            private readonly Dictionary<string, string> variableNames = new Dictionary<string, string>();
            private int pos;

            public readonly List<Parameter> Parameters = new List<Parameter>();

            public Translation(string formula, IDictionary<string, double> variables)
            {
                this.variables = variables;
                tokenize(formula);
            }

            public string Translate()
            {
                string result = additive();
                if (pos < tokens.Count)
                    throw new ParseException($"Unexpected token \"{tokens[pos]}\" in the formula.");
                return result;
            }

            private void tokenize(string formula)
            {
                int i = 0;
                while (i < formula.Length)
                {
                    char c = formula[i];
                    if (char.IsWhiteSpace(c))
                    {
                        i++;
                    }
                    else if (char.IsDigit(c) || (c == '.' && i + 1 < formula.Length && char.IsDigit(formula[i + 1])))
                    {
                        int start = i;
                        while (i < formula.Length && (char.IsDigit(formula[i]) || formula[i] == '.'))
                            i++;
                        if (i < formula.Length && (formula[i] == 'e' || formula[i] == 'E'))
                        {
                            int j = i + 1;
                            if (j < formula.Length && (formula[j] == '+' || formula[j] == '-'))
                                j++;
                            if (j < formula.Length && char.IsDigit(formula[j]))
                            {
                                i = j;
                                while (i < formula.Length && char.IsDigit(formula[i]))
                                    i++;
                            }
                        }
                        tokens.Add(formula.Substring(start, i - start));
                    }
                    else if (char.IsLetter(c) || c == '_')
                    {
                        int start = i;
                        while (i < formula.Length && (char.IsLetterOrDigit(formula[i]) || formula[i] == '_'))
                            i++;
                        tokens.Add(formula.Substring(start, i - start).ToLowerInvariant());
                    }
                    else if ("+-*/%^(),".IndexOf(c) >= 0)
                    {
                        tokens.Add(c.ToString());
                        i++;
                    }
                    else
                        throw new ParseException($"Invalid token \"{c}\" detected at position {i}.");
                }
            }

            private string peek => pos < tokens.Count ? tokens[pos] : null;

            private string next()
            {
                if (pos >= tokens.Count)
                    throw new ParseException("Unexpected end of the formula.");
                return tokens[pos++];
            }

            private void expect(string token)
            {
                if (next() != token)
                    throw new ParseException($"Expected \"{token}\" in the formula.");
            }

            private string additive()
            {
                string left = multiplicative();
                while (peek == "+" || peek == "-")
                {
                    string op = next();
                    left = $"({left} {op} {multiplicative()})";
                }
                return left;
            }

            private string multiplicative()
            {
                string left = unary();
                while (peek == "*" || peek == "/" || peek == "%")
                {
                    string op = next();
                    left = $"({left} {op} {unary()})";
                }
                return left;
            }

            private string unary()
            {
                if (peek == "-")
                {
                    next();
                    return $"(-{unary()})";
                }
                if (peek == "+")
                {
                    next();
                    return unary();
                }
                return power();
            }

            private string power()
            {
                string basis = primary();
                if (peek == "^")
                {
                    next();
                    return $"Math.Pow({basis}, {unary()})";
                }
                return basis;
            }

            private string primary()
            {
                string token = next();
                if (token == "(")
                {
                    string inner = additive();
                    expect(")");
                    return inner;
                }
                if (char.IsDigit(token[0]) || token[0] == '.')
                {
                    double number;
                    // Numbers are read with the invariant culture's decimal point; Jace's
                    // parameterless engine uses the current culture instead.
                    if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        throw new ParseException($"Invalid number \"{token}\" in the formula.");
                    return constant(number);
                }
                if (char.IsLetter(token[0]) || token[0] == '_')
                {
                    if (peek == "(")
                        return function(token);
                    if (token == "e")
                        return constant(Math.E);
                    if (token == "pi")
                        return constant(Math.PI);
                    return variable(token);
                }
                throw new ParseException($"Unexpected token \"{token}\" in the formula.");
            }

            private string function(string name)
            {
                expect("(");
                var args = new List<string>();
                if (peek != ")")
                {
                    args.Add(additive());
                    while (peek == ",")
                    {
                        next();
                        args.Add(additive());
                    }
                }
                expect(")");

                string method;
                if (unaryFunctions.TryGetValue(name, out method))
                {
                    checkArguments(name, args, 1);
                    return $"{method}({args[0]})";
                }
                switch (name)
                {
                    case "logn":
                        checkArguments(name, args, 2);
                        return $"Math.Log({args[0]}, {args[1]})";
                    case "max":
                    case "min":
                        if (args.Count == 0)
                            throw new ParseException($"The function \"{name}\" needs at least one argument.");
                        string m = name == "max" ? "Math.Max" : "Math.Min";
                        return args.Skip(1).Aggregate(args[0], (acc, a) => $"{m}({acc}, {a})");
                    case "if":
                        checkArguments(name, args, 3);
                        return $"({args[0]} != {constant(0.0)} ? {args[1]} : {args[2]})";
                }
                throw new ParseException($"The function \"{name}\" is not defined.");
            }

            private static void checkArguments(string name, List<string> args, int count)
            {
                if (args.Count != count)
                    throw new ParseException($"The function \"{name}\" expects {count} argument(s).");
            }

            private string constant(double value)
            {
                string name = "_c" + Parameters.Count;
                Parameters.Add(new Parameter(name, typeof(double), value));
                return name;
            }

            private string variable(string token)
            {
                string name;
                if (variableNames.TryGetValue(token, out name))
                    return name;
                double value;
                if (!variables.TryGetValue(token, out value))
                    throw new VariableNotDefinedException($"The variable \"{token}\" used is not defined.");
                name = "_v" + Parameters.Count;
                Parameters.Add(new Parameter(name, typeof(double), value));
                variableNames[token] = name;
                return name;
            }
        }
    }
}
