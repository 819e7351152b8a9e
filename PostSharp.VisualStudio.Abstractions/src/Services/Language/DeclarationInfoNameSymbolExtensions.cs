/*
 * Turns a Roslyn symbol into a dotted name string by walking it with a reusable SymbolVisitor that
 * appends pieces to one StringBuilder. Each override writes the containing type or namespace
 * first, then a dot and its own name, and recurses into type arguments, parameters, element types
 * and pointed-at types, so the whole name builds left to right in a single buffer. The visitor is
 * kept per thread and cleared before each use, and an empty buffer comes back as null.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PostSharp.VisualStudio.Abstractions.Services.Language
{
	public static class DeclarationInfoNameSymbolExtensions
	{
		/// <summary>
		/// One visitor per thread, so reusing its buffer needs no locking; the field starts null on
		/// each new thread.
		/// </summary>
		[ThreadStatic]
		private static Visitor _visitor;

		public static string GetDeclarationInfoName(this ISymbol symbol)
		{

			if (_visitor == null)
			{
				_visitor = new Visitor();
			} else
			{
				// Without clearing, the previous symbol's text would prefix the new one.
				_visitor.Reset();
			}

			_visitor.Visit(symbol);
			return _visitor.ToString();
		}

		[Patterns.Threading.ThreadAffine]
		private class Visitor : SymbolVisitor
		{
			[Reference]
			private readonly StringBuilder _builder = new StringBuilder(128);

			public override void VisitNamespace(INamespaceSymbol symbol)
			{
				if (!symbol.IsGlobalNamespace)
				{
					_builder.Append(symbol);
				}
			}

			public override void VisitNamedType(INamedTypeSymbol symbol)
			{
				// A nested type takes its outer type's full name as prefix; otherwise a non-global
				// namespace does, e.g. System.Int32, and a top-level type in the global namespace
				// gets no prefix.
				if (symbol.ContainingType != null)
				{
					Visit(symbol.ContainingType);
					_builder.Append('.');
				} else if (symbol.ContainingNamespace is { IsGlobalNamespace: false })
				{
					Visit(symbol.ContainingNamespace);
					_builder.Append('.');
				}

				_builder.Append(symbol.Name);

				if (symbol.IsGenericType)
				{
					VisitTypeParameters(symbol.TypeArguments);
				}
			}

			private void VisitTypeParameters(IEnumerable<ISymbol> parameters)
			{
				if (parameters is not null && parameters.Any())
				{
					_builder.Append('<');
					IterativeVisit(parameters, _ => _builder.Append(","));

					_builder.Append('>');
				}
			}

			private void IterativeVisit<T>(IEnumerable<T> collection, Action<ISymbol> separationAction)
				where T : ISymbol
			{
				using var enumerator = collection.GetEnumerator();

				if (!enumerator.MoveNext())
				{
					return;
				}

				while (true)
				{
					Visit(enumerator.Current);

					if (!enumerator.MoveNext())
					{
						return;
					}

					separationAction(enumerator.Current);
				}
			}

			public override void VisitArrayType(IArrayTypeSymbol symbol)
			{
				Visit(symbol.ElementType);
				// One comma fewer than the rank: rank 1 gives [] and rank 2 gives [,].
				_builder.Append('[').Append(',', symbol.Rank - 1).Append(']');
				base.VisitArrayType(symbol);
			}

			public override void VisitDynamicType(IDynamicTypeSymbol symbol)
			{
				// dynamic is written as System.Object.
				_builder.Append(typeof(object).FullName);
			}

			public override void VisitMethod(IMethodSymbol symbol)
			{
				Visit(symbol.ContainingType);
				_builder.Append('.').Append(symbol.Name);

				if (symbol.TypeParameters.Any())
				{
					VisitTypeParameters(symbol.TypeParameters);
				}

				// Parameters are joined by comma and space, type arguments by a bare comma; a
				// method with no parameters gets no parentheses at all.
				VisitParameters(symbol.Parameters, ", ");


				// Conversion operators can share a parameter list, so the return type is appended
				// after a tilde to tell them apart.
				if (symbol is { MethodKind: MethodKind.Conversion, ReturnType: not null })
				{
					_builder.Append('~');
					Visit(symbol.ReturnType);

				}
			}

			private void VisitParameters(IEnumerable<IParameterSymbol> parameters, string separator)
			{
				if (parameters is not null && parameters.Any())
				{
					_builder.Append('(');
					IterativeVisit(parameters, _ => _builder.Append(separator));
					_builder.Append(')');
				}
			}

			public override void VisitParameter(IParameterSymbol symbol)
			{
				switch (symbol.RefKind)
				{
					case RefKind.Ref:
						_builder.Append("ref ");
						break;
					case RefKind.Out:
						_builder.Append("out ");
						break;
				}

				Visit(symbol.Type);
			}

			public override void VisitPointerType(IPointerTypeSymbol symbol)
			{
				Visit(symbol.PointedAtType);
				_builder.Append('*');
			}

			public override void VisitField(IFieldSymbol symbol)
			{
				Visit(symbol.ContainingType);
				_builder.Append('.');
				_builder.Append(symbol.Name);
			}

			public override void VisitEvent(IEventSymbol symbol)
			{
				Visit(symbol.ContainingType);
				_builder.Append('.');
				_builder.Append(symbol.Name);
			}

			public override void VisitProperty(IPropertySymbol symbol)
			{
				Visit(symbol.ContainingType);
				_builder.Append('.');
				if (symbol.Parameters.Any())
				{
					// An indexer named this[] is written as Item followed by its parameter list,
					// e.g. C.Item(System.Int32).
					string name = symbol.Name.Equals("this[]", StringComparison.Ordinal) ? "Item" : symbol.Name;
					_builder.Append(name);
					VisitParameters(symbol.Parameters, ", ");
				}
				else
				{
					_builder.Append(symbol.Name);
				}
			}

			public override void VisitTypeParameter(ITypeParameterSymbol symbol)
			{
				this._builder.Append(symbol.Name);
			}

			public override string ToString()
			{
				// Null rather than an empty string when nothing was appended, such as for the
				// global namespace.
				return this._builder.Length == 0 ? null : this._builder.ToString();
			}

			internal void Reset()
			{
				_builder.Clear();
			}
		}
	}

}
