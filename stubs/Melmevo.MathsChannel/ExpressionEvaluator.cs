// A replacement written for this project: the outside maths-channel library cannot be had.
namespace Melmevo.MathsChannel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Evaluates a maths-channel expression, such as <c>(speed*2)+1</c> or
    /// <c>if(prev_speed &gt; 0, roc_speed / 3.6, 0)</c>, for given values of its variables.
    /// <para>
    /// Numbers use a dot as decimal separator (1.5, 2e-3). Variables are names of letters, digits,
    /// underscores and dots, or any text in square brackets ([Lateral acc]). Operators, from lowest
    /// to highest precedence: <c>?:</c>, <c>||</c>, <c>&amp;&amp;</c>, <c>== !=</c>,
    /// <c>&lt; &lt;= &gt; &gt;=</c>, <c>+ -</c>, <c>* / %</c>, unary <c>- + !</c>, <c>^</c> (power,
    /// right to left). Comparisons and logic give 1 or 0; any non-zero value is true. Functions
    /// (a "Math." prefix is allowed): abs, sqrt, exp, log (natural, or log(x, base)), log10, sin,
    /// cos, tan, asin, acos, atan, atan2, sinh, cosh, tanh, pow, min, max (any count), round
    /// (optionally to n places), floor, ceiling, truncate, sign, if(condition, then, else); the
    /// constants pi and e.
    /// </para>
    /// The expression is read once; a faulty expression, an unknown function or variable, or a
    /// missing value makes <see cref="Evaluate"/> throw.
    /// </summary>
    public class ExpressionEvaluator
    {
        private readonly Node root;
        private readonly Exception syntaxError;
        private readonly StringComparer nameComparer;

        /// <param name="expression">The expression text.</param>
        /// <param name="ignoreCase">Whether variable names match whatever their case.</param>
        public ExpressionEvaluator(string expression, bool ignoreCase)
        {
            this.Expression = expression ?? string.Empty;
            this.nameComparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            var parser = new Parser(this.Expression);
            try
            {
                this.root = parser.ParseAll();
                this.Variables = parser.Variables.Distinct(this.nameComparer).ToList();
            }
            catch (FormatException ex)
            {
                this.syntaxError = ex;
            }
        }

        public string Expression { get; }

        /// <summary>The variable names the expression reads, each once, in order of first use; empty when the expression is faulty.</summary>
        public IReadOnlyList<string> Variables { get; } = Array.Empty<string>();

        /// <summary>The value of the expression (a boxed double) for the given variable values.</summary>
        public object Evaluate(Dictionary<string, double> variableValues)
        {
            if (this.syntaxError != null)
            {
                throw new FormatException(this.syntaxError.Message, this.syntaxError);
            }

            var values = new Dictionary<string, double>(variableValues ?? new Dictionary<string, double>(), this.nameComparer);
            return this.root.Evaluate(values);
        }

        private abstract class Node
        {
            public abstract double Evaluate(Dictionary<string, double> values);
        }

        private sealed class NumberNode : Node
        {
            private readonly double value;

            public NumberNode(double value) => this.value = value;

            public override double Evaluate(Dictionary<string, double> values) => this.value;
        }

        private sealed class VariableNode : Node
        {
            private readonly string name;

            public VariableNode(string name) => this.name = name;

            public override double Evaluate(Dictionary<string, double> values) =>
                values.TryGetValue(this.name, out var value) ? value : throw new KeyNotFoundException($"No value was given for '{this.name}'.");
        }

        private sealed class UnaryNode : Node
        {
            private readonly char op;
            private readonly Node operand;

            public UnaryNode(char op, Node operand)
            {
                this.op = op;
                this.operand = operand;
            }

            public override double Evaluate(Dictionary<string, double> values)
            {
                var value = this.operand.Evaluate(values);
                return this.op switch
                {
                    '-' => -value,
                    '!' => value == 0.0 ? 1.0 : 0.0,
                    _ => value,
                };
            }
        }

        private sealed class BinaryNode : Node
        {
            private readonly string op;
            private readonly Node left;
            private readonly Node right;

            public BinaryNode(string op, Node left, Node right)
            {
                this.op = op;
                this.left = left;
                this.right = right;
            }

            public override double Evaluate(Dictionary<string, double> values)
            {
                var a = this.left.Evaluate(values);

                // The logical operators only work out their right side when it matters.
                if (this.op == "&&")
                {
                    return a != 0.0 && this.right.Evaluate(values) != 0.0 ? 1.0 : 0.0;
                }

                if (this.op == "||")
                {
                    return a != 0.0 || this.right.Evaluate(values) != 0.0 ? 1.0 : 0.0;
                }

                var b = this.right.Evaluate(values);
                return this.op switch
                {
                    "+" => a + b,
                    "-" => a - b,
                    "*" => a * b,
                    "/" => a / b,
                    "%" => a % b,
                    "^" => Math.Pow(a, b),
                    "<" => a < b ? 1.0 : 0.0,
                    "<=" => a <= b ? 1.0 : 0.0,
                    ">" => a > b ? 1.0 : 0.0,
                    ">=" => a >= b ? 1.0 : 0.0,
                    "==" => a == b ? 1.0 : 0.0,
                    "!=" => a != b ? 1.0 : 0.0,
                    _ => throw new InvalidOperationException($"Unknown operator '{this.op}'."),
                };
            }
        }

        private sealed class ConditionalNode : Node
        {
            private readonly Node condition;
            private readonly Node whenTrue;
            private readonly Node whenFalse;

            public ConditionalNode(Node condition, Node whenTrue, Node whenFalse)
            {
                this.condition = condition;
                this.whenTrue = whenTrue;
                this.whenFalse = whenFalse;
            }

            public override double Evaluate(Dictionary<string, double> values) =>
                this.condition.Evaluate(values) != 0.0 ? this.whenTrue.Evaluate(values) : this.whenFalse.Evaluate(values);
        }

        private sealed class FunctionNode : Node
        {
            private static readonly Dictionary<string, (int Min, int Max, Func<double[], double> Body)> Functions =
                new Dictionary<string, (int, int, Func<double[], double>)>(StringComparer.OrdinalIgnoreCase)
                {
                    ["abs"] = (1, 1, a => Math.Abs(a[0])),
                    ["sqrt"] = (1, 1, a => Math.Sqrt(a[0])),
                    ["exp"] = (1, 1, a => Math.Exp(a[0])),
                    ["log"] = (1, 2, a => a.Length == 1 ? Math.Log(a[0]) : Math.Log(a[0], a[1])),
                    ["log10"] = (1, 1, a => Math.Log10(a[0])),
                    ["sin"] = (1, 1, a => Math.Sin(a[0])),
                    ["cos"] = (1, 1, a => Math.Cos(a[0])),
                    ["tan"] = (1, 1, a => Math.Tan(a[0])),
                    ["asin"] = (1, 1, a => Math.Asin(a[0])),
                    ["acos"] = (1, 1, a => Math.Acos(a[0])),
                    ["atan"] = (1, 1, a => Math.Atan(a[0])),
                    ["atan2"] = (2, 2, a => Math.Atan2(a[0], a[1])),
                    ["sinh"] = (1, 1, a => Math.Sinh(a[0])),
                    ["cosh"] = (1, 1, a => Math.Cosh(a[0])),
                    ["tanh"] = (1, 1, a => Math.Tanh(a[0])),
                    ["pow"] = (2, 2, a => Math.Pow(a[0], a[1])),
                    ["min"] = (1, int.MaxValue, a => a.Min()),
                    ["max"] = (1, int.MaxValue, a => a.Max()),
                    ["round"] = (1, 2, a => a.Length == 1 ? Math.Round(a[0], MidpointRounding.AwayFromZero) : Math.Round(a[0], (int)a[1], MidpointRounding.AwayFromZero)),
                    ["floor"] = (1, 1, a => Math.Floor(a[0])),
                    ["ceiling"] = (1, 1, a => Math.Ceiling(a[0])),
                    ["truncate"] = (1, 1, a => Math.Truncate(a[0])),
                    ["sign"] = (1, 1, a => Math.Sign(a[0])),
                };

            private readonly string name;
            private readonly List<Node> arguments;
            private readonly Func<double[], double> body;

            public FunctionNode(string name, List<Node> arguments)
            {
                var shortName = name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : name;
                this.name = shortName;
                this.arguments = arguments;
                if (string.Equals(shortName, "if", StringComparison.OrdinalIgnoreCase))
                {
                    if (arguments.Count != 3)
                    {
                        throw new FormatException("if needs three arguments: if(condition, then, else).");
                    }

                    return;
                }

                if (!Functions.TryGetValue(shortName, out var function))
                {
                    throw new FormatException($"Unknown function '{name}'.");
                }

                if (arguments.Count < function.Min || arguments.Count > function.Max)
                {
                    throw new FormatException($"Wrong number of arguments for '{name}'.");
                }

                this.body = function.Body;
            }

            public override double Evaluate(Dictionary<string, double> values)
            {
                if (this.body == null)
                {
                    return this.arguments[0].Evaluate(values) != 0.0 ? this.arguments[1].Evaluate(values) : this.arguments[2].Evaluate(values);
                }

                return this.body(this.arguments.Select(a => a.Evaluate(values)).ToArray());
            }

            public override string ToString() => this.name;
        }

        /// <summary>Recursive-descent reader of the expression text.</summary>
        private sealed class Parser
        {
            private static readonly string[][] BinaryLevels =
            {
                new[] { "||" },
                new[] { "&&" },
                new[] { "==", "!=" },
                new[] { "<=", ">=", "<", ">" },
                new[] { "+", "-" },
                new[] { "*", "/", "%" },
            };

            private readonly string text;
            private int position;

            public Parser(string text) => this.text = text;

            public List<string> Variables { get; } = new List<string>();

            public Node ParseAll()
            {
                if (string.IsNullOrWhiteSpace(this.text))
                {
                    throw new FormatException("The expression is empty.");
                }

                var node = this.ParseConditional();
                this.SkipSpaces();
                if (this.position < this.text.Length)
                {
                    throw new FormatException($"Unexpected '{this.text[this.position]}' at position {this.position + 1}.");
                }

                return node;
            }

            private Node ParseConditional()
            {
                var condition = this.ParseBinary(0);
                if (!this.Take("?"))
                {
                    return condition;
                }

                var whenTrue = this.ParseConditional();
                this.Expect(":");
                var whenFalse = this.ParseConditional();
                return new ConditionalNode(condition, whenTrue, whenFalse);
            }

            private Node ParseBinary(int level)
            {
                if (level == BinaryLevels.Length)
                {
                    return this.ParseUnary();
                }

                var left = this.ParseBinary(level + 1);
                while (true)
                {
                    var op = BinaryLevels[level].FirstOrDefault(this.Take);
                    if (op == null)
                    {
                        return left;
                    }

                    left = new BinaryNode(op, left, this.ParseBinary(level + 1));
                }
            }

            private Node ParseUnary()
            {
                this.SkipSpaces();
                if (this.Peek() is '-' or '+' || (this.Peek() == '!' && this.PeekAt(1) != '='))
                {
                    var op = this.text[this.position++];
                    return new UnaryNode(op, this.ParseUnary());
                }

                return this.ParsePower();
            }

            private Node ParsePower()
            {
                var basis = this.ParsePrimary();
                if (this.Take("^"))
                {
                    // Right to left, and a unary minus may follow: 2^-1, 2^3^2 = 2^9.
                    return new BinaryNode("^", basis, this.ParseUnary());
                }

                return basis;
            }

            private Node ParsePrimary()
            {
                this.SkipSpaces();
                var c = this.Peek();
                if (c == '(')
                {
                    this.position++;
                    var inner = this.ParseConditional();
                    this.Expect(")");
                    return inner;
                }

                if (c == '[')
                {
                    var end = this.text.IndexOf(']', this.position + 1);
                    if (end < 0)
                    {
                        throw new FormatException("A '[' has no closing ']'.");
                    }

                    var name = this.text[(this.position + 1)..end];
                    this.position = end + 1;
                    this.Variables.Add(name);
                    return new VariableNode(name);
                }

                if (char.IsDigit(c) || (c == '.' && char.IsDigit(this.PeekAt(1))))
                {
                    return new NumberNode(this.ReadNumber());
                }

                if (char.IsLetter(c) || c == '_')
                {
                    var start = this.position;
                    while (this.position < this.text.Length && (char.IsLetterOrDigit(this.text[this.position]) || this.text[this.position] is '_' or '.'))
                    {
                        this.position++;
                    }

                    var name = this.text[start..this.position];
                    if (this.Take("("))
                    {
                        var arguments = new List<Node>();
                        if (!this.Take(")"))
                        {
                            do
                            {
                                arguments.Add(this.ParseConditional());
                            }
                            while (this.Take(","));
                            this.Expect(")");
                        }

                        return new FunctionNode(name, arguments);
                    }

                    if (string.Equals(name, "pi", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Math.PI", StringComparison.OrdinalIgnoreCase))
                    {
                        return new NumberNode(Math.PI);
                    }

                    if (string.Equals(name, "e", StringComparison.Ordinal) || string.Equals(name, "Math.E", StringComparison.OrdinalIgnoreCase))
                    {
                        return new NumberNode(Math.E);
                    }

                    this.Variables.Add(name);
                    return new VariableNode(name);
                }

                throw new FormatException(this.position < this.text.Length
                    ? $"Unexpected '{c}' at position {this.position + 1}."
                    : "The expression ends too early.");
            }

            private double ReadNumber()
            {
                var start = this.position;
                while (this.position < this.text.Length && (char.IsDigit(this.text[this.position]) || this.text[this.position] == '.'))
                {
                    this.position++;
                }

                if (this.position < this.text.Length && this.text[this.position] is 'e' or 'E'
                    && (char.IsDigit(this.PeekAt(1)) || (this.PeekAt(1) is '-' or '+' && char.IsDigit(this.PeekAt(2)))))
                {
                    this.position += 2;
                    while (this.position < this.text.Length && char.IsDigit(this.text[this.position]))
                    {
                        this.position++;
                    }
                }

                var number = this.text[start..this.position];
                return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    ? value
                    : throw new FormatException($"'{number}' is not a number.");
            }

            private bool Take(string token)
            {
                this.SkipSpaces();
                if (string.CompareOrdinal(this.text, this.position, token, 0, token.Length) != 0)
                {
                    return false;
                }

                // "<" must not take the first half of "<=", nor "!" of "!=" etc.
                if (token.Length == 1 && token is "<" or ">" or "=" or "!" && this.PeekAt(1) == '=')
                {
                    return false;
                }

                this.position += token.Length;
                return true;
            }

            private void Expect(string token)
            {
                if (!this.Take(token))
                {
                    throw new FormatException($"'{token}' expected at position {this.position + 1}.");
                }
            }

            private void SkipSpaces()
            {
                while (this.position < this.text.Length && char.IsWhiteSpace(this.text[this.position]))
                {
                    this.position++;
                }
            }

            private char Peek() => this.PeekAt(0);

            private char PeekAt(int offset) => this.position + offset < this.text.Length ? this.text[this.position + offset] : '\0';
        }
    }
}
