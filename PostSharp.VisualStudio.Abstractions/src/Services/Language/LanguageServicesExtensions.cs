/*
 * Picks the language adapter for a syntax tree by passing the language of the tree's root node to
 * the service.
 */
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;

namespace PostSharp.VisualStudio.Abstractions.Services.Language
{
	public static class LanguageServicesExtensions
	{
		public static LanguageAdapter GetLanguageAdapter(this ILanguageService languageService, SyntaxTree syntaxTree)
		{
			return languageService.GetLanguageAdapter(syntaxTree.GetRoot().Language);
		}
	}
}
