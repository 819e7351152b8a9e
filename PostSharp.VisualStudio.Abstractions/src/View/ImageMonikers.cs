/*
 * Maps declaration kinds to icons from the Visual Studio image catalog so views can show one per
 * kind. Each property builds a new moniker from a fixed catalog id, and SelectIcon picks one of
 * them by kind.
 */
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using System;

namespace PostSharp.VisualStudio.Abstractions.View
{
	public static class ImageMonikers
	{
		/// <summary>
		/// A moniker needs both the catalog GUID and the id to resolve to an image.
		/// </summary>
		private static ImageMoniker GetImage(int id)
		{
			return new ImageMoniker()
			{
				Guid = KnownImageIds.ImageCatalogGuid,
				Id = id
			};
		}

		public static ImageMoniker Property => GetImage(2429);
		public static ImageMoniker Event => GetImage(1142);
		public static ImageMoniker Assembly => GetImage(196);
		public static ImageMoniker Field => GetImage(1217);
		public static ImageMoniker Method => GetImage(1874);
		public static ImageMoniker Operator => GetImage(2174);
		public static ImageMoniker Namespace => GetImage(1951);
		public static ImageMoniker Class => GetImage(463);
		public static ImageMoniker Parameter => GetImage(2242);
		public static ImageMoniker CsProject => GetImage(758);
		public static ImageMoniker VbProject => GetImage(3380);
		/// <summary>
		/// OtherProject uses the same id as Assembly, so both show the same icon.
		/// </summary>
		public static ImageMoniker OtherProject => GetImage(196);


		/// <summary>
		/// Return the image correspoding to a declaration kind.
		/// </summary>
		public static ImageMoniker SelectIcon(DeclarationKind declarationKind)
		{
			switch (declarationKind)
			{
				case DeclarationKind.Property:
					return ImageMonikers.Property;

				case DeclarationKind.Event:
					return ImageMonikers.Event;

				case DeclarationKind.Assembly:
					return ImageMonikers.Assembly;

				case DeclarationKind.Field:
					return ImageMonikers.Field;

				case DeclarationKind.Method:
				// Accessors and constructors have no icon of their own here and fall through to
				// the method icon.
				case DeclarationKind.Accessor:
				case DeclarationKind.Constructor:
					return ImageMonikers.Method;

				case DeclarationKind.Operator:
					return ImageMonikers.Operator;

				case DeclarationKind.Namespace:
					return ImageMonikers.Namespace;

				case DeclarationKind.Type:
					return ImageMonikers.Class;

				case DeclarationKind.Parameter:
					return ImageMonikers.Parameter;

				// A kind with no case throws, so any new DeclarationKind value needs a case here
				// before it can be shown.
				default:
					throw new ArgumentOutOfRangeException(nameof(declarationKind));
			}
		}
	}
}
