/*
 * Evaluates a text formula held in an asset: TryEvaluate hands the expression to a one-shot
 * recursive-descent Parser, which reads and computes in the same pass. Every name the Parser meets
 * is looked up through the caller's resolve delegate, and random(lo, hi) draws from the caller's
 * generator. Each level of the Parser handles one tier of precedence and calls the tier below it:
 * sum, product, unary and power, then primary. All of them advance one shared cursor over the
 * text. Every syntax or lookup problem surfaces as a FormatException, which TryEvaluate turns into
 * false plus a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TelnoLio.Formula
{
    /// <summary>
    /// An arithmetic expression over named values, such as "Coin * 0.1 + Stat.Attack". It knows
    /// + - * / % ^, parentheses, numbers, names (letters, digits, '_' and '.'), and the functions
    /// min, max, abs, floor, ceil, round, clamp(x, lo, hi) and random(lo, hi). The names are read
    /// through the resolver that the caller passes, so one asset serves every context.
    /// </summary>
    [CreateAssetMenu(menuName = "TelnoLio/Formula", fileName = "Formula")]
    public class FormulaAsset : ScriptableObject
    {
        [SerializeField, TextArea] private string expression;

        public string Expression => expression;

        /// <summary>
        /// Parses and computes the expression. A name that the resolver doesn't know, or a syntax
        /// error, ends in false with the reason in error; nothing is thrown.
        /// </summary>
        public bool TryEvaluate(Func<string, float?> resolve, System.Random random, out float value, out string error)
        {
            // The out value is set before any early return, so a failed evaluation always reports
            // 0.
            value = 0f;
            if (string.IsNullOrWhiteSpace(expression))
            {
                error = $"Formula '{name}' has no expression.";
                return false;
            }

            // With no generator supplied, each call gets a fresh unseeded System.Random, so
            // random(lo, hi) results cannot be repeated across calls.
            var parser = new Parser(expression, resolve, random ?? new System.Random());
            try
            {
                value = parser.ParseAll();
                error = null;
                return true;
            }
            catch (FormatException e)
            {
                // The message carries the asset name, then the Parser's text, which ends with the
                // cursor position and the full expression.
                error = $"Formula '{name}': {e.Message}";
                return false;
            }
        }

        /// <summary>
        /// A Parser serves a single evaluation: its cursor only moves forward and is never reset.
        /// </summary>
        private sealed class Parser
        {
            private readonly string text;
            private readonly Func<string, float?> resolve;
            private readonly System.Random random;
            /// <summary>
            /// Index of the next unread character; every Accept, number scan and name scan advances
            /// it.
            /// </summary>
            private int pos;

            public Parser(string text, Func<string, float?> resolve, System.Random random)
            {
                this.text = text;
                this.resolve = resolve;
                this.random = random;
            }

            public float ParseAll()
            {
                var result = ParseSum();
                SkipSpaces();
                // Text left over after a complete expression is an error, so "1 2" fails with
                // unexpected '2' rather than returning 1.
                if (pos < text.Length) throw Error($"unexpected '{text[pos]}'");
                return result;
            }

            private float ParseSum()
            {
                var left = ParseProduct();
                // The loop folds from the left, so 10 - 3 - 2 computes (10 - 3) - 2 = 5; the
                // operator is read back from text[pos - 1], the character Accept just consumed.
                while (Accept('+') || Accept('-'))
                {
                    var op = text[pos - 1];
                    var right = ParseProduct();
                    left = op == '+' ? left + right : left - right;
                }
                return left;
            }

            private float ParseProduct()
            {
                var left = ParseUnary();
                while (Accept('*') || Accept('/') || Accept('%'))
                {
                    var op = text[pos - 1];
                    var right = ParseUnary();
                    // The operators use float rules, so dividing by zero gives infinity or NaN
                    // instead of throwing.
                    left = op == '*' ? left * right : op == '/' ? left / right : left % right;
                }
                return left;
            }

            private float ParseUnary()
            {
                // A sign binds looser than '^', because it wraps a whole ParseUnary: -2^2 is
                // -(2^2) = -4.
                if (Accept('-')) return -ParseUnary();
                if (Accept('+')) return ParseUnary();
                var value = ParsePrimary();
                // The exponent is parsed by ParseUnary, so '^' groups to the right and its
                // exponent may carry a sign: 2^3^2 = 2^9 = 512 and 2^-1 = 0.5.
                return Accept('^') ? Mathf.Pow(value, ParseUnary()) : value;
            }

            private float ParsePrimary()
            {
                SkipSpaces();
                if (Accept('('))
                {
                    var inner = ParseSum();
                    Expect(')');
                    return inner;
                }

                if (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
                {
                    var start = pos;
                    while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
                    // The scan takes every digit and dot it meets, so text like "1.2.3" or a lone
                    // "." reaches float.Parse and fails with a FormatException. That exception is
                    // caught like the Parser's own errors.
                    return float.Parse(text.Substring(start, pos - start), CultureInfo.InvariantCulture);
                }

                if (pos < text.Length && (char.IsLetter(text[pos]) || text[pos] == '_'))
                {
                    var start = pos;
                    while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '.')) pos++;
                    var identifier = text.Substring(start, pos - start);
                    // A name directly followed by '(' is a function call; spaces before the
                    // parenthesis are allowed because Accept skips them.
                    if (Accept('(')) return CallFunction(identifier, ParseArguments());
                    // With no resolver, or a resolver that returns null, the name counts as
                    // unknown and evaluation fails.
                    return resolve?.Invoke(identifier) ?? throw Error($"unknown name '{identifier}'");
                }

                throw Error(pos < text.Length ? $"unexpected '{text[pos]}'" : "unexpected end");
            }

            private List<float> ParseArguments()
            {
                var arguments = new List<float>();
                if (Accept(')')) return arguments;
                // Each comma-separated argument is a full expression, so max(a + 1, b * 2) works.
                // An empty "()" yields no arguments.
                do arguments.Add(ParseSum()); while (Accept(','));
                Expect(')');
                return arguments;
            }

            private float CallFunction(string function, List<float> a)
            {
                // Returns the computed value only when the argument count matches exactly, so
                // clamp(1, 2) fails.
                float Need(int count, Func<float> compute) =>
                    a.Count == count ? compute() : throw Error($"{function} takes {count} arguments");

                // Function names match in any letter case; names passed to the resolver keep their
                // case.
                switch (function.ToLowerInvariant())
                {
                    case "min": return a.Count > 0 ? Mathf.Min(a.ToArray()) : throw Error("min takes arguments");
                    case "max": return a.Count > 0 ? Mathf.Max(a.ToArray()) : throw Error("max takes arguments");
                    case "abs": return Need(1, () => Mathf.Abs(a[0]));
                    case "floor": return Need(1, () => Mathf.Floor(a[0]));
                    case "ceil": return Need(1, () => Mathf.Ceil(a[0]));
                    case "round": return Need(1, () => Mathf.Round(a[0]));
                    case "clamp": return Need(3, () => Mathf.Clamp(a[0], a[1], a[2]));
                    // The result runs from lo up to but not including hi: random(2, 4) with a draw
                    // of 0.25 gives 2 + 0.25 * 2 = 2.5.
                    case "random": return Need(2, () => a[0] + (float)random.NextDouble() * (a[1] - a[0]));
                    default: throw Error($"unknown function '{function}'");
                }
            }

            private bool Accept(char c)
            {
                // Whitespace is skipped before every check, so spaces between any two tokens are
                // ignored.
                SkipSpaces();
                if (pos < text.Length && text[pos] == c)
                {
                    pos++;
                    return true;
                }
                return false;
            }

            private void Expect(char c)
            {
                if (!Accept(c)) throw Error($"'{c}' expected");
            }

            private void SkipSpaces()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            }

            /// <summary>
            /// The position is the cursor at the moment of failure, which points just past the last
            /// token that was accepted.
            /// </summary>
            private FormatException Error(string message) => new FormatException($"{message} at {pos} in \"{text}\"");
        }
    }
}
