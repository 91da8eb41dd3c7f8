/*
 * Recursive-descent parser that turns the token stream of a ScriptLexer into a syntax tree rooted
 * at a ScriptNode. Parse primes a ParseContext that holds the current token, a one-token
 * lookahead, and the function whose body is being parsed. ParseScript calls ParseBlock, which
 * calls ParseStatement; ParseStatement dispatches on the leading token to a statement parser, and
 * those call ParseBlock again for nested bodies. Expressions flow through ParseExpression,
 * ParseBinary (precedence climbing over BinaryPriorities), ParseUnary, ParsePrimary and
 * ParsePrefixExp. Each parser starts at ctx.Token and leaves ctx.Token on the first token after
 * its construct. The first syntax error is thrown through MakeSyntaxError, with no recovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YScript.Code.Ast;
using YScript.Locales;

namespace YScript.Code
{
	public class ScriptParser
	{
		/// <summary>
		/// Consumes the current token only when its id is one of the given ids, so a failed Accept
		/// leaves the context untouched and the caller can try another form; on failure accepted is
		/// the default token.
		/// </summary>
		protected bool Accept(ParseContext ctx, out Token accepted, params TokenId[] tokens)
		{
			if (tokens.Contains(ctx.Token.Id))
			{
				accepted = ctx.Token;
				ctx.NextToken();
				return true;
			}

			accepted = default;
			return false;
		}

		protected bool Accept(ParseContext ctx, params TokenId[] tokens)
		{
			return Accept(ctx, out _, tokens);
		}

		/// <summary>
		/// Unlike Accept, a mismatch is fatal. The message names the caller's label when one is
		/// given, otherwise the quoted token name, and the error is positioned at the lexer's
		/// current position.
		/// </summary>
		protected Token Require(ParseContext ctx, TokenId token, string expected = null)
		{
			if (!Accept(ctx, out var accepted, token))
				throw ctx.MakeSyntaxError(string.Format(SR.Err_Syntax_Parse_Expected, expected ?? ("'" + token.GetName() + "'")), ctx.Token, ctx.Lexer.Position);

			return accepted;
		}

		/// <summary>
		/// Tokens that end a block. ParseBlock stops on them, ParseStatement returns null on them,
		/// and ParseExpressionList treats them as an empty list. The enclosing parser then Requires
		/// the specific one it expects.
		/// </summary>
		protected bool IsCloseBlockToken(TokenId id)
		{
			switch (id)
			{
				case TokenId.EOF:
				case TokenId.KwEnd:
				case TokenId.KwUntil:
				case TokenId.KwElse:
				case TokenId.KwElseIf:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Appends a comma-separated run of identifiers to names and returns how many were added, 0
		/// when the first token is not an identifier. A comma is consumed only when the peeked
		/// token after it is an identifier. For "(a, b, ...)" this adds a and b, returns 2, and
		/// leaves ", ..." for ParseFunctionBody.
		/// </summary>
		protected int ParseNameList(ParseContext ctx, IList<string> names)
		{
			int count = 0;

			if (!Accept(ctx, out var tok, TokenId.Ident))
				return count;

			count++;
			names.Add(tok.StringValue);

			while (ctx.Token.Id == TokenId.Comma && ctx.PeekToken().Id == TokenId.Ident)
			{
				Accept(ctx, TokenId.Comma);
				tok = Require(ctx, TokenId.Ident);
				names.Add(tok.StringValue);
				count++;
			}

			return count;
		}

		/// <summary>
		/// Parses "(params) block end" into func. The vararg marker is allowed alone or after at
		/// least one name, so "(a, ...)" and "(...)" both set IsVarArgs.
		/// </summary>
		protected FunctionNode ParseFunctionBody(ParseContext ctx, FunctionNode func)
		{
			Require(ctx, TokenId.OpenParen);

			if (ParseNameList(ctx, func.Parameters) > 0)
			{
				if (Accept(ctx, TokenId.Comma))
				{
					Require(ctx, TokenId.DotDotDot);
					func.IsVarArgs = true;
				}
			}
			else if (Accept(ctx, TokenId.DotDotDot))
				func.IsVarArgs = true;

			Require(ctx, TokenId.CloseParen);

			// CurrentFunction is swapped to func while its body is parsed, so a '...' inside is
			// checked against this function's IsVarArgs and not the enclosing one. It is restored
			// before 'end' is required.
			FunctionNode parent = ctx.CurrentFunction;
			ctx.CurrentFunction = func;
			ParseBlock(ctx, func.Body);
			ctx.CurrentFunction = parent;
			func.Body.EndPosition = ctx.Token.StartPos;
			Require(ctx, TokenId.KwEnd);

			return func;
		}

		protected FunctionNode ParseFunctionDef(ParseContext ctx)
		{
			Token tok = Require(ctx, TokenId.KwFunction);
			FunctionNode node = new FunctionNode()
			{
				Position = tok.StartPos,
			};

			ParseFunctionBody(ctx, node);

			return node;
		}

		/// <summary>
		/// Parses "{ fields }" with three field forms: "[k] = v", "name = v" stored with the string
		/// key name, and positional "v". Fields are separated by ',' or ';', and a trailing
		/// separator is accepted because the loop rechecks for '}'.
		/// </summary>
		protected ExpressionNode ParseTableConstructor(ParseContext ctx)
		{
			Token tok = Require(ctx, TokenId.OpenBrace);

			TableConstructNode node = new TableConstructNode()
			{
				Position = tok.StartPos,
			};

			while (ctx.Token.Id != TokenId.CloseBrace && ctx.Token.Id != TokenId.EOF)
			{
				if (Accept(ctx, out tok, TokenId.OpenBracket))
				{
					ExpressionNode idx = ParseExpression(ctx);
					Require(ctx, TokenId.CloseBracket);
					var eqTok = Require(ctx, TokenId.Assign);
					ExpressionNode exp = ParseExpression(ctx);

					node.Fields.Add(new TableField()
					{
						Position = eqTok.StartPos,
						Index = idx,
						Value = exp
					});
				}
				else
				{
					// A named field is first parsed as an ordinary expression. Only a bare
					// VariableNode followed by '=' becomes a keyed field, so "{x}" stays
					// positional while "{x = 1}" gets the key "x".
					ExpressionNode exp = ParseExpression(ctx);
					if (exp is VariableNode varNode && Accept(ctx, out var eq, TokenId.Assign))
					{
						ExpressionNode defVal = ParseExpression(ctx);

						node.Fields.Add(new TableField()
						{
							Position = eq.StartPos,
							Index = new ValueNode()
							{
								Position = exp.Position,
								Value = ctx.ScriptCode.Script.CreateValue(varNode.Name)
							},
							Value = defVal
						});
					}
					else
					{
						node.Fields.Add(new TableField()
						{
							Position = exp.Position,
							Value = exp
						});
					}
				}

				// Without a separator no further field is possible, so the loop ends and the
				// Require below reports anything other than '}'.
				if (!Accept(ctx, TokenId.Comma, TokenId.SemiColon))
					break;
			}

			Require(ctx, TokenId.CloseBrace);

			return node;
		}

		/// <summary>
		/// Builds a call from one of three argument forms: a parenthesized expression list, a
		/// single table constructor, or a single string literal, as in f"s" or f{...}. When none is
		/// present it returns null if not required, otherwise it throws.
		/// </summary>
		protected ExpressionNode ParseFunctionCallArgs(ParseContext ctx, ExpressionNode call, bool required, bool methodCall)
		{
			CallExprNode node = null;

			var tok = ctx.Token;
			if (tok.Id == TokenId.OpenParen)
			{
				ctx.NextToken();

				List<ExpressionNode> argsList = new List<ExpressionNode>();
				ParseExpressionList(ctx, argsList);

				Require(ctx, TokenId.CloseParen);

				node = new CallExprNode(call, argsList)
				{
					Position = tok.StartPos,
					IsMethodCall = methodCall
				};
			}
			else if (tok.Id == TokenId.OpenBrace)
			{
				ExpressionNode tableExp = ParseTableConstructor(ctx);

				node = new CallExprNode()
				{
					Position = tok.StartPos,
					Call = call,
					IsMethodCall = methodCall
				};

				node.Args.Add(tableExp);
			}
			else if (tok.Id == TokenId.String)
			{
				ctx.NextToken();

				node = new CallExprNode()
				{
					Position = tok.StartPos,
					Call = call,
					IsMethodCall = methodCall
				};

				node.Args.Add(new ValueNode()
				{
					Position = tok.StartPos,
					Value = ctx.ScriptCode.Script.CreateValue(tok.StringValue)
				});
			}

			// When a call was built on a table index whose key is a string constant (a.b(...) or
			// a:b(...)), the index node is flagged SelfAccess, and SelfMethod records whether the
			// ':' form was used.
			if (node != null && call is IndexedExprNode idx && idx.Index is ValueNode il && il.Value.IsString())
			{
				idx.SelfAccess = true;
				idx.SelfMethod = methodCall;
			}

			if (!required)
				return node;

			return node ?? throw ctx.MakeSyntaxError(SR.Err_Syntax_FunctionCallArgsRequired, tok, tok.StartPos);
		}

		/// <summary>
		/// Parses a name or a parenthesized expression, then loops over suffixes: ".name",
		/// "[expr]", ":name args" and, when acceptCall is set, call arguments. It returns null
		/// without consuming anything if neither start form is present.
		/// </summary>
		protected ExpressionNode ParsePrefixExp(ParseContext ctx, bool acceptCall)
		{
			ExpressionNode prefix;

			if (Accept(ctx, out var tok, TokenId.Ident))
				prefix = new VariableNode()
				{
					Name = tok.StringValue,
					Position = tok.StartPos,
				};
			else if (ctx.Token.Id == TokenId.OpenParen)
			{
				var openPar = ctx.Token;
				ctx.NextToken();

				ExpressionNode innerExpr = ParseExpression(ctx);

				Require(ctx, TokenId.CloseParen);

				prefix = new ParenExprNode()
				{
					Position = openPar.StartPos,
					Inner = innerExpr
				};
			}
			else
				return null;

			while (true)
			{
				var next = ctx.Token;

				if (next.Id == TokenId.Dot)
				{
					ctx.NextToken();
					tok = Require(ctx, TokenId.Ident, "Nom du champ");

					prefix = new IndexedExprNode()
					{
						Position = next.StartPos,
						Table = prefix,
						Index = new ValueNode()
						{
							Position = tok.StartPos,
							Value = ctx.ScriptCode.Script.CreateValue(tok.StringValue),
						}
					};
				}
				else if (next.Id == TokenId.OpenBracket)
				{
					ctx.NextToken();

					ExpressionNode idxExpr = ParseExpression(ctx);

					Require(ctx, TokenId.CloseBracket);

					prefix = new IndexedExprNode()
					{
						Position = next.StartPos,
						Table = prefix,
						Index = idxExpr
					};
				}
				else if (next.Id == TokenId.Colon)
				{
					ctx.NextToken();

					// The ':' form always requires arguments, even when acceptCall is false, so a
					// method call can never be left as a bare indexed value.
					tok = Require(ctx, TokenId.Ident, "Nom de la méthode");

					prefix = new IndexedExprNode()
					{
						Position = next.StartPos,
						Table = prefix,
						Index = new ValueNode()
						{
							Position = tok.StartPos,
							Value = ctx.ScriptCode.Script.CreateValue(tok.StringValue)
						}
					};

					prefix = ParseFunctionCallArgs(ctx, prefix, true, true);
				}
				else if (acceptCall)
				{
					ExpressionNode exp = ParseFunctionCallArgs(ctx, prefix, false, false);
					if (exp == null)
						break;
					prefix = exp;
				}
				else
					break;
			}

			return prefix;
		}

		/// <summary>
		/// Handles literal tokens, '...', table constructors and function expressions directly, and
		/// falls back to ParsePrefixExp. If that also finds nothing, the current token is reported
		/// as unexpected.
		/// </summary>
		protected ExpressionNode ParsePrimary(ParseContext ctx)
		{
			ExpressionNode exp;

			switch (ctx.Token.Id)
			{
				case TokenId.Integer:
					exp = new ValueNode()
					{
						Position = ctx.Token.StartPos,
						Value = ctx.ScriptCode.Script.CreateValue(ctx.Token.IntValue)
					};

					ctx.NextToken();
					return exp;

				case TokenId.Number:
					exp = new ValueNode()
					{
						Position = ctx.Token.StartPos,
						Value = ctx.ScriptCode.Script.CreateValue(ctx.Token.NumberValue)
					};

					ctx.NextToken();
					return exp;

				case TokenId.String:
					exp = new ValueNode()
					{
						Position = ctx.Token.StartPos,
						Value = ctx.ScriptCode.Script.CreateValue(ctx.Token.StringValue)
					};

					ctx.NextToken();
					return exp;

				case TokenId.KwFalse:
					exp = new ValueNode()
					{
						Position = ctx.Token.StartPos,
						Value = ScriptValue.False
					};

					ctx.NextToken();
					return exp;

				case TokenId.KwNil:
					exp = new ValueNode()
					{
						Position = ctx.Token.StartPos,
						Value = ScriptValue.Nil
					};

					ctx.NextToken();
					return exp;

				case TokenId.KwTrue:
					exp = new ValueNode()
					{
						Position = ctx.Token.StartPos,
						Value = ScriptValue.True
					};

					ctx.NextToken();
					return exp;

				case TokenId.DotDotDot:
					// At top level CurrentFunction is the ScriptNode, which ParseScript marks as
					// vararg, so '...' is only rejected inside a function declared without it.
					if (!ctx.CurrentFunction.IsVarArgs)
						throw ctx.MakeSyntaxError(SR.Err_Syntax_CantUseVarargOutsideNoVarargFunction, ctx.Token, ctx.Token.StartPos);

					exp = new VarArgsNode()
					{
						Position = ctx.Token.StartPos,
					};

					ctx.NextToken();
					return exp;

				case TokenId.OpenBrace:
					return ParseTableConstructor(ctx);

				case TokenId.KwFunction:
					return ParseFunctionDef(ctx);

				default:
					exp = ParsePrefixExp(ctx, true);
					if (exp != null)
						return exp;
					break;
			}

			throw ctx.MakeSyntaxError(string.Format(SR.Err_Syntax_UnexpectedSymbol, ctx.Token.Id.GetName()), ctx.Token, ctx.Token.StartPos);
		}

		/// <summary>
		/// Each pair is (left, right). ParseBinary takes an operator only when left exceeds the
		/// current limit, and parses its right operand with right as the new limit. Equal values
		/// give left associativity: "a - b - c" stops the inner call at the second '-' (10 &gt; 10
		/// fails), giving (a-b)-c. A smaller right value gives right associativity: in "a ^ b ^ c"
		/// the inner call has limit 13 and still takes '^' (14), giving a^(b^c).
		/// </summary>
		protected static Dictionary<BinaryOperator, (int, int)> BinaryPriorities = new Dictionary<BinaryOperator, (int, int)>
		{
			{ BinaryOperator.Pow, (14, 13) },
			{ BinaryOperator.Mul, (11, 11) },
			{ BinaryOperator.Mod, (11, 11) },
			{ BinaryOperator.Div, (11, 11) },
			{ BinaryOperator.IDiv, (11, 11) },
			{ BinaryOperator.Add, (10, 10) },
			{ BinaryOperator.Sub, (10, 10) },
			{ BinaryOperator.Concat, (9, 8) },
			{ BinaryOperator.Shl, (7, 7) },
			{ BinaryOperator.Shr, (7, 7) },
			{ BinaryOperator.BinAnd, (6, 6) },
			{ BinaryOperator.BinOr, (4, 4) },
			{ BinaryOperator.BinXor, (5, 5) },
			{ BinaryOperator.Eq, (3, 3) },
			{ BinaryOperator.Lt, (3, 3) },
			{ BinaryOperator.Le, (3, 3) },
			{ BinaryOperator.Ne, (3, 3) },
			{ BinaryOperator.Gt, (3, 3) },
			{ BinaryOperator.Ge, (3, 3) },
			{ BinaryOperator.And, (2, 2) },
			{ BinaryOperator.Or, (1, 1) },
		};

		/// <summary>
		/// Minus and Tilde are also binary operators. Context decides which applies: ParseUnary
		/// looks only where an operand starts, and GetBinaryOp only after one.
		/// </summary>
		protected UnaryOperator? GetUnaryOp(TokenId id)
		{
			switch (id)
			{
				case TokenId.Minus: return UnaryOperator.Neg;
				case TokenId.Tilde: return UnaryOperator.BinNot;
				case TokenId.Sharp: return UnaryOperator.Len;
				case TokenId.KwNot: return UnaryOperator.Not;
				default: return null;
			}
		}

		/// <summary>
		/// A leading '+' is consumed and dropped by recursing, so "+-x" yields just the negation of
		/// x.
		/// </summary>
		protected ExpressionNode ParseUnary(ParseContext ctx)
		{
			ExpressionNode node = null;

			UnaryOperator? op = GetUnaryOp(ctx.Token.Id);
			if (op.HasValue || ctx.Token.Id == TokenId.Plus)
			{
				Token tok = ctx.Token;
				ctx.NextToken();

				if (tok.Id == TokenId.Plus)
					return ParseUnary(ctx);

				// The operand takes only '^', the one operator that binds tighter than a unary
				// one: -x^2 is -(x^2).
				node = new UnaryExprNode()
				{
					Operator = op.Value,
					Operand = ParseBinary(ctx, 12),
					Position = tok.StartPos
				};
			}

			return node ?? ParsePrimary(ctx);
		}

		/// <summary>
		/// Symbol tokens And and Or map to the bitwise operators, while the keyword tokens map to
		/// the logical and/or.
		/// </summary>
		protected BinaryOperator? GetBinaryOp(TokenId id)
		{
			switch (id)
			{
				case TokenId.Plus: return BinaryOperator.Add;
				case TokenId.Minus: return BinaryOperator.Sub;
				case TokenId.Star: return BinaryOperator.Mul;
				case TokenId.Slash: return BinaryOperator.Div;
				case TokenId.SlashSlash: return BinaryOperator.IDiv;
				case TokenId.Pow: return BinaryOperator.Pow;
				case TokenId.Modulo: return BinaryOperator.Mod;
				case TokenId.And: return BinaryOperator.BinAnd;
				case TokenId.Or: return BinaryOperator.BinOr;
				case TokenId.Tilde: return BinaryOperator.BinXor;
				case TokenId.Shl: return BinaryOperator.Shl;
				case TokenId.Shr: return BinaryOperator.Shr;
				case TokenId.DotDot: return BinaryOperator.Concat;
				case TokenId.Lt: return BinaryOperator.Lt;
				case TokenId.Le: return BinaryOperator.Le;
				case TokenId.Gt: return BinaryOperator.Gt;
				case TokenId.Ge: return BinaryOperator.Ge;
				case TokenId.Eq: return BinaryOperator.Eq;
				case TokenId.Ne: return BinaryOperator.Ne;
				case TokenId.KwAnd: return BinaryOperator.And;
				case TokenId.KwOr: return BinaryOperator.Or;
				default: return null;
			}
		}

		/// <summary>
		/// Precedence climbing: parses one unary operand, then keeps folding operators whose left
		/// priority exceeds limit. For "1 + 2 * 3" at limit 0, '+' (10) is taken and the right side
		/// is parsed at limit 10, where '*' (11) still binds, giving 1 + (2*3).
		/// </summary>
		protected ExpressionNode ParseBinary(ParseContext ctx, int limit)
		{
			var exp = ParseUnary(ctx);

			// Any token that is not a binary operator, such as ',', ')' or 'then', ends the
			// expression here.
			while (GetBinaryOp(ctx.Token.Id) is BinaryOperator bin && BinaryPriorities[bin].Item1 > limit)
			{
				Token tok = ctx.Token;

				ctx.NextToken();

				ExpressionNode exp2 = ParseBinary(ctx, BinaryPriorities[bin].Item2);

				exp = new BinaryExprNode()
				{
					Position = tok.StartPos,
					Operator = bin,
					OpeA = exp,
					OpeB = exp2,
				};
			}

			return exp;
		}

		protected ExpressionNode ParseExpression(ParseContext ctx)
		{
			return ParseBinary(ctx, 0);
		}

		/// <summary>
		/// Appends comma-separated expressions and returns their count. It returns 0 without
		/// consuming anything before ';', ')' or a block-closing token, which is how "f()" and a
		/// bare "return" get empty lists. Once started, each comma must be followed by an
		/// expression.
		/// </summary>
		protected int ParseExpressionList(ParseContext ctx, IList<ExpressionNode> target)
		{
			if (ctx.Token.Id == TokenId.SemiColon || ctx.Token.Id == TokenId.CloseParen || IsCloseBlockToken(ctx.Token.Id))
				return 0;

			int count = 0;

			target.Add(ParseExpression(ctx));
			count++;

			while (ctx.Token.Id == TokenId.Comma)
			{
				Accept(ctx, TokenId.Comma);
				target.Add(ParseExpression(ctx));
				count++;
			}

			return count;
		}

		/// <summary>
		/// The first target was already parsed by ParseStatement. Further targets are parsed
		/// without call suffixes and must be assignable. At least one value must follow '='; the
		/// counts of targets and values are not compared here.
		/// </summary>
		protected AssignStatement ParseAssignStat(ParseContext ctx, ExpressionNode firstVar)
		{
			AssignableExprNode var = firstVar as AssignableExprNode;

			AssignStatement assign = new AssignStatement()
			{
				Position = var.Position
			};

			assign.Targets.Add(var);

			while (Accept(ctx, TokenId.Comma))
			{
				if (ParsePrefixExp(ctx, false) is not AssignableExprNode tmpVar)
					throw ctx.MakeSyntaxError(SR.Err_Syntax_UnexpectedSymbol, ctx.Token, ctx.Token.StartPos);

				var = tmpVar;
				assign.Targets.Add(var);
			}

			Require(ctx, TokenId.Assign);

			if (ParseExpressionList(ctx, assign.Values) == 0)
				throw ctx.MakeSyntaxError(SR.Err_Syntax_ExpressionExpected, ctx.Token, ctx.Token.StartPos);

			return assign;
		}

		/// <summary>
		/// Returns null when the current token is not 'return', so ParseBlock can call it
		/// unconditionally. The expression list and the trailing ';' are both optional.
		/// </summary>
		protected ReturnStatement ParseReturn(ParseContext ctx)
		{
			if (ctx.Token.Id != TokenId.KwReturn)
				return null;

			ReturnStatement node = new ReturnStatement()
			{
				Position = ctx.Token.StartPos
			};

			ctx.NextToken();

			ParseExpressionList(ctx, node.Returns);

			Accept(ctx, TokenId.SemiColon);

			return node;
		}

		protected DoStatement ParseDoStat(ParseContext ctx)
		{
			Token tok = Require(ctx, TokenId.KwDo);
			DoStatement node = new DoStatement()
			{
				Position = tok.StartPos
			};

			ParseBlock(ctx, node);

			Token tokEnd = Require(ctx, TokenId.KwEnd);

			node.EndPosition = tokEnd.StartPos;

			return node;
		}

		/// <summary>
		/// Turns "function a.b:c(...) end" into a non-local assignment of a FunctionNode to the
		/// chained index target. Name accumulates the dotted path, here "a.b:c". At most one ':'
		/// segment is allowed, as the last one, and it sets IsMethod.
		/// </summary>
		protected AssignStatement ParseFunctionStat(ParseContext ctx)
		{
			Token fn = Require(ctx, TokenId.KwFunction);
			FunctionNode node = new FunctionNode()
			{
				Position = fn.StartPos
			};

			Token tok = Require(ctx, TokenId.Ident, "Nom de fonction");
			node.Name = tok.StringValue;

			AssignableExprNode target = new VariableNode()
			{
				Name = tok.StringValue,
				Position = tok.StartPos
			};

			while (Accept(ctx, out Token dot, TokenId.Dot))
			{
				tok = Require(ctx, TokenId.Ident);
				target = new IndexedExprNode()
				{
					Table = target,
					Index = new ValueNode()
					{
						Value = ctx.ScriptCode.Script.CreateValue(tok.StringValue),
						Position = tok.StartPos
					},
					Position = dot.StartPos
				};

				node.Name += "." + tok.StringValue;
			}

			if (Accept(ctx, out Token colon, TokenId.Colon))
			{
				tok = Require(ctx, TokenId.Ident);
				target = new IndexedExprNode()
				{
					Table = target,
					Index = new ValueNode()
					{
						Value = ctx.ScriptCode.Script.CreateValue(tok.StringValue),
						Position = tok.StartPos
					},
					Position = colon.StartPos
				};

				node.Name += ":" + tok.StringValue;
				node.IsMethod = true;
			}

			ParseFunctionBody(ctx, node);

			return new AssignStatement()
			{
				Position = fn.StartPos,
				Targets = { target },
				Values = { node }
			};
		}

		/// <summary>
		/// Handles "local function f" as a single target and value. Otherwise it parses one or more
		/// names, each optionally tagged "&lt;close&gt;" or "&lt;const&gt;", and an optional "=
		/// values". Without '=' the Values list stays empty.
		/// </summary>
		protected AssignStatement ParseLocalStat(ParseContext ctx)
		{
			Token tok = Require(ctx, TokenId.KwLocal);

			AssignStatement node = new AssignStatement()
			{
				Position = tok.StartPos,
				IsLocal = true
			};

			if (Accept(ctx, out Token fn, TokenId.KwFunction))
			{
				tok = Require(ctx, TokenId.Ident, "Nom de fonction");
				FunctionNode funcNode = new FunctionNode()
				{
					Position = fn.StartPos,
					Name = tok.StringValue
				};

				ParseFunctionBody(ctx, funcNode);

				node.Targets.Add(new VariableNode()
				{
					Name = tok.StringValue,
					Position = tok.StartPos
				});

				node.Values.Add(funcNode);
			}
			else
			{
				do
				{
					tok = Require(ctx, TokenId.Ident);
					VariableNode v = new VariableNode()
					{
						Name = tok.StringValue,
						Position = tok.StartPos
					};

					if (Accept(ctx, TokenId.Lt))
					{
						Token attribute = Require(ctx, TokenId.Ident, "Attribut");
						Require(ctx, TokenId.Gt);

						// Only the two attribute names are recognized. Any other name is rejected
						// with the error positioned at the attribute, with no near token.
						if (attribute.StringValue == "close")
							v.IsToBeClosed = true;
						else if (attribute.StringValue == "const")
							v.IsConst = true;
						else
							throw ctx.MakeSyntaxError(string.Format(SR.Err_Syntax_UnknwonAttribute, attribute.StringValue), null, attribute.StartPos);
					}

					node.Targets.Add(v);
				} while (Accept(ctx, TokenId.Comma));

				if (Accept(ctx, TokenId.Assign))
					ParseExpressionList(ctx, node.Values);
			}

			return node;
		}

		/// <summary>
		/// Parses "::name::". The label's position is the name token's, not the opening '::'.
		/// </summary>
		protected LabelStatement ParseLabel(ParseContext ctx)
		{
			Require(ctx, TokenId.DoubleColon, null);
			Token tok = Require(ctx, TokenId.Ident);
			Require(ctx, TokenId.DoubleColon, null);

			return new LabelStatement()
			{
				Name = tok.StringValue,
				Position = tok.StartPos
			};
		}

		protected GotoStatement ParseGoto(ParseContext ctx)
		{
			Require(ctx, TokenId.KwGoto);
			Token tok = Require(ctx, TokenId.Ident);

			return new GotoStatement()
			{
				Label = tok.StringValue,
				Position = tok.StartPos
			};
		}

		protected WhileStatement ParseWhile(ParseContext ctx)
		{
			Token tok = Require(ctx, TokenId.KwWhile);

			WhileStatement node = new WhileStatement()
			{
				Position = tok.StartPos
			};

			node.Condition = ParseExpression(ctx);

			Require(ctx, TokenId.KwDo);

			ParseBlock(ctx, node);

			tok = Require(ctx, TokenId.KwEnd);
			node.EndPosition = tok.StartPos;

			return node;
		}

		/// <summary>
		/// 'until' is a block-closing token, so ParseBlock stops there. The condition comes after
		/// it, and EndPosition is the start of the token following the condition.
		/// </summary>
		protected RepeatStatement ParseRepeat(ParseContext ctx)
		{
			Token tok = Require(ctx, TokenId.KwRepeat);

			RepeatStatement node = new RepeatStatement()
			{
				Position = tok.StartPos
			};

			ParseBlock(ctx, node);

			Require(ctx, TokenId.KwUntil);

			node.Condition = ParseExpression(ctx);

			node.EndPosition = ctx.Token.StartPos;

			return node;
		}

		/// <summary>
		/// Builds a chain of ConditionalStatement nodes linked through Next: one for the 'if', one
		/// per 'elseif', and a final one for 'else' whose Condition is never assigned. All branches
		/// share the single 'end' required at the end.
		/// </summary>
		protected ConditionalStatement ParseCondStat(ParseContext ctx)
		{
			Token tok = Require(ctx, TokenId.KwIf);

			ConditionalStatement node = new ConditionalStatement()
			{
				Position = tok.StartPos
			};

			{
				ConditionalStatement cur = node;
				cur.Condition = ParseExpression(ctx);

				Require(ctx, TokenId.KwThen);

				ParseBlock(ctx, cur);

				while (Accept(ctx, out tok, TokenId.KwElseIf))
				{
					cur.Next = new ConditionalStatement()
					{
						Position = tok.StartPos
					};

					cur = cur.Next;
					cur.Condition = ParseExpression(ctx);

					Require(ctx, TokenId.KwThen);

					ParseBlock(ctx, cur);
				}

				if (Accept(ctx, out tok, TokenId.KwElse))
				{
					cur.Next = new ConditionalStatement()
					{
						Position = tok.StartPos
					};

					cur = cur.Next;

					ParseBlock(ctx, cur);
				}
			}

			Require(ctx, TokenId.KwEnd);

			return node;
		}

		/// <summary>
		/// 'continue' is tried first, so the Require only runs, and only reports the combined
		/// label, when neither keyword is present.
		/// </summary>
		protected LoopBreakStatement ParseLoopBreak(ParseContext ctx)
		{
			if (!Accept(ctx, out Token tok, TokenId.KwContinue))
				tok = Require(ctx, TokenId.KwBreak, "<break>/<continue>");

			return new LoopBreakStatement()
			{
				Position = tok.StartPos,
				IsContinue = (tok.Id == TokenId.KwContinue)
			};
		}

		/// <summary>
		/// After "for name", an '=' selects the numeric form "for i = init, limit[, step] do";
		/// otherwise the iterator form "for a, b in exprs do" follows.
		/// </summary>
		protected ForLoopStatement ParseForLoop(ParseContext ctx)
		{
			Token tok = Require(ctx, TokenId.KwFor);
			Token tokVar = Require(ctx, TokenId.Ident);

			if (Accept(ctx, TokenId.Assign))
			{
				ForCounterLoopStatement node = new ForCounterLoopStatement()
				{
					Position = tok.StartPos,
					Counter = new VariableNode()
					{
						Name = tokVar.StringValue,
						Position = tokVar.StartPos
					}
				};

				node.Init = ParseExpression(ctx);

				Require(ctx, TokenId.Comma);

				node.Limit = ParseExpression(ctx);

				if (Accept(ctx, TokenId.Comma))
					node.Increment = ParseExpression(ctx);
				else
					node.Increment = new ValueNode()
					{
						Value = ctx.ScriptCode.Script.CreateValue(1L),
						Position = node.Limit.Position
					};

				Require(ctx, TokenId.KwDo);

				ParseBlock(ctx, node);

				Require(ctx, TokenId.KwEnd);

				return node;
			}
			else
			{
				ForIteratorLoopStatement node = new ForIteratorLoopStatement()
				{
					Position = tok.StartPos
				};

				node.Variables.Add(new VariableNode()
				{
					Name = tokVar.StringValue,
					Position = tokVar.StartPos
				});

				while (Accept(ctx, TokenId.Comma))
				{
					tokVar = Require(ctx, TokenId.Ident);

					node.Variables.Add(new VariableNode()
					{
						Name = tokVar.StringValue,
						Position = tokVar.StartPos
					});
				}

				Require(ctx, TokenId.KwIn);

				ParseExpressionList(ctx, node.Expressions);

				Require(ctx, TokenId.KwDo);

				ParseBlock(ctx, node);

				Require(ctx, TokenId.KwEnd);

				return node;
			}
		}

		/// <summary>
		/// Leading ';' tokens are empty statements and are skipped. 'return' yields null so
		/// ParseBlock can handle it as the block's final statement, and so does a closing token
		/// met after skipped ';' tokens.
		/// </summary>
		protected Statement ParseStatement(ParseContext ctx)
		{
			while (Accept(ctx, TokenId.SemiColon))
			{ }

			if (IsCloseBlockToken(ctx.Token.Id))
				return null;

			ExpressionNode exp;

			switch (ctx.Token.Id)
			{
				case TokenId.KwReturn:
					return null;

				case TokenId.KwDo:
					return ParseDoStat(ctx);

				case TokenId.KwFunction:
					return ParseFunctionStat(ctx);

				case TokenId.KwLocal:
					return ParseLocalStat(ctx);

				case TokenId.DoubleColon:
					return ParseLabel(ctx);

				case TokenId.KwGoto:
					return ParseGoto(ctx);

				case TokenId.KwWhile:
					return ParseWhile(ctx);

				case TokenId.KwRepeat:
					return ParseRepeat(ctx);

				case TokenId.KwIf:
					return ParseCondStat(ctx);

				case TokenId.KwBreak:
				case TokenId.KwContinue:
					return ParseLoopBreak(ctx);

				case TokenId.KwFor:
					return ParseForLoop(ctx);

				case TokenId.Ident:
				case TokenId.OpenParen:
					// A statement that starts with a name or '(' is either a call, kept as a
					// CallStatement, or the first target of an assignment. Anything else, such as
					// a bare "(a)" or "x.y" with nothing after it, is a syntax error.
					exp = ParsePrefixExp(ctx, true);

					if (exp is CallExprNode call)
						return new CallStatement()
						{
							Call = call,
							Position = call.Position
						};
					else if (exp is AssignableExprNode)
						return ParseAssignStat(ctx, exp);

					throw ctx.MakeSyntaxError(SR.Err_Syntax_UnexpectedSymbol, ctx.Token, ctx.Token.StartPos);
			}

			throw ctx.MakeSyntaxError(SR.Err_Syntax_UnexpectedSymbol, ctx.Token, ctx.Token.StartPos);
		}

		/// <summary>
		/// Collects statements until a closing token, or until ParseStatement returns null for
		/// 'return'. An optional return is then appended as the final statement. Whatever token
		/// follows is left for the caller's Require, which reports code placed after a return.
		/// </summary>
		protected void ParseBlock(ParseContext ctx, BlockStatement block)
		{
			while (!IsCloseBlockToken(ctx.Token.Id))
			{
				var st = ParseStatement(ctx);
				if (st == null)
					break;

				block.Statements.Add(st);
			}

			var ret = ParseReturn(ctx);
			if (ret != null)
				block.Statements.Add(ret);

			block.EndPosition = ctx.Token.StartPos;
		}

		/// <summary>
		/// The ScriptNode acts as the outermost function: it is set as CurrentFunction and marked
		/// vararg before its body is parsed. The final EOF Require turns a stray top-level 'end',
		/// 'until' or 'else' into a syntax error.
		/// </summary>
		protected ScriptNode ParseScript(ParseContext ctx)
		{
			ScriptNode script = new ScriptNode()
			{
				ScriptName = ctx.ScriptName,
				Position = ctx.Token.StartPos,
				IsVarArgs = true,
			};

			ctx.CurrentFunction = script;

			ParseBlock(ctx, script.Body);

			Require(ctx, TokenId.EOF, "<EOF>");

			script.Body.EndPosition = ctx.Token.StartPos;

			return script;
		}

		/// <summary>
		/// Validates the arguments, then reads the first token into the context, so every parser
		/// starts with ctx.Token already holding an unconsumed token.
		/// </summary>
		public ScriptNode Parse(string name, ScriptLexer lexer)
		{
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentException("Le nom du script est requis.", "name");
			if (lexer is null)
				throw new ArgumentNullException(nameof(lexer));

			ParseContext ctx = new ParseContext()
			{
				ScriptCode = lexer.ScriptCode,
				Lexer = lexer,
				ScriptName = name,
				Token = lexer.ReadNextToken()
			};

			return ParseScript(ctx);
		}

		/// <summary>
		/// Parsing state shared by all parser methods. Token is the current unconsumed token, and
		/// PeekedToken buffers at most one token of lookahead.
		/// </summary>
		protected class ParseContext
		{
			public ScriptLexer Lexer { get; set; }
			public string ScriptName { get; set; }
			public Token Token { get; set; }
			public Token? PeekedToken { get; set; }
			public IScriptCode ScriptCode { get; set; }
			public FunctionNode CurrentFunction { get; set; }

			/// <summary>
			/// Advances to the buffered token when PeekToken has filled the buffer, so peeking
			/// never skips or repeats a token.
			/// </summary>
			public Token NextToken()
			{
				if (PeekedToken.HasValue)
				{
					Token = PeekedToken.Value;
					PeekedToken = null;
				}
				else
					Token = Lexer.ReadNextToken();

				return Token;
			}

			/// <summary>
			/// Reads ahead at most once. Repeated calls return the same buffered token until
			/// NextToken consumes it.
			/// </summary>
			public Token PeekToken()
			{
				PeekedToken ??= Lexer.ReadNextToken();

				return PeekedToken.Value;
			}

			/// <summary>
			/// Adds the script name to every syntax error so messages can identify the source being
			/// parsed.
			/// </summary>
			public SyntaxError MakeSyntaxError(string message, Token? near, Position? position)
				=> ScriptCode.MakeSyntaxError(message, near, ScriptName, position);
		}
	}
}
