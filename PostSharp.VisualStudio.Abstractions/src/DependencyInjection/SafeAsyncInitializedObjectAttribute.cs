using System;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
  /// <summary>
  /// Attribute which tells PostSharp that a class adheres to guidance 
  /// given in our SafeAsyncInitializedObject.md and can be safely instantiated
  /// in async methods.
  /// Adding this attribute will make it compile without errors if you try to
  /// instantiate class decorated with this instance in <b>async</b> methods.
  /// This is a marker attribute, has no runtime effect.
  /// </summary>
  [AttributeUsage( AttributeTargets.Class )]
  public class SafeAsyncInitializedObjectAttribute : Attribute { }
}
