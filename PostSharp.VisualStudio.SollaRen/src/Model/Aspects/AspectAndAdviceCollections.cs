/*
 * Builds the in-memory graph of aspect data. An aspect class (AspectInfo) owns instances and
 * advices, each instance owns per-declaration targets, and each target owns join points that also
 * belong to an AdviceInfo. The Unload methods tear this graph down from the bottom up. A join
 * point leaves its advice, and the advice drops out of its aspects once it has no join points. A
 * target leaves its instance, an instance with no targets leaves its aspect, and an aspect with no
 * instances leaves the solution's aspect database. The keyed collections index items by
 * declaration, by string id, or by the join point itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Annotations;

using PostSharp.Patterns.Contracts;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.Collections;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.SollaRen.DataSources;

namespace PostSharp.VisualStudio.SollaRen.Model.Aspects
{
	/// <summary>
	/// Groups the join points produced by one advising declaration, which may be null, and records
	/// the aspects that use it.
	/// </summary>
	public class AdviceInfo
	{
		[CanBeNull]
		public DeclarationInfo AdviceDeclaration { get; private set; }
		public AspectInfoCollection Aspects { get; private set; }
		public JoinPointInfoCollection JoinPoints { get; private set; }

		public AdviceInfo( [CanBeNull] DeclarationInfo advisingDeclaration )
		{
			Aspects = new AspectInfoCollection();
            JoinPoints = new JoinPointInfoCollection();
			this.AdviceDeclaration = advisingDeclaration;
		}
		
		/// <summary>
		/// Called by JoinPointInfo.Unload once no join points remain. It detaches this advice from
		/// every listed aspect's Advices but leaves its own Aspects collection as it is.
		/// </summary>
		internal void Unload()
		{
			foreach ( var reference in Aspects )
			{
				reference.Advices.Remove(this);
			}
		}

        public override string ToString()
        {
            return "Advice:" + this.AdviceDeclaration;
        }
    }

	/// <summary>
	/// Advices are looked up by their advising declaration.
	/// </summary>
	public class AdviceInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AdviceInfo>
	{
		protected override DeclarationInfo GetKeyForItem( AdviceInfo item )
		{
			return item.AdviceDeclaration;
		}

    }

	/// <summary>
	/// An aspect reference that annotates a declaration without transforming it. Through
	/// IAspectReference it reports the annotation class as its advice declaration, IsTransformation
	/// as false and Semantic as null.
	/// </summary>
	public class AnnotationInfo : IAspectAnnotation, IAspectReference
	{
		private readonly DeclarationInfo targetDeclaration, annotationClass;
		private readonly string arguments;

		public AnnotationInfo(
			[Required] DeclarationInfo targetDeclaration,
			DeclarationInfo annotationClass,
			string arguments,
			string description,
			int linesOfCodeAvoided )
		{
			this.targetDeclaration = targetDeclaration;
			this.annotationClass = annotationClass;
			this.arguments = arguments;
			Description = description;
			LinesOfCodeAvoided = linesOfCodeAvoided;
        }


        /// <summary>
        /// Explicit interface members are reachable only through an IAspectReference-typed
        /// reference, not through AnnotationInfo itself.
        /// </summary>
        DeclarationInfo IAspectReference.TargetDeclaration
        {
            get { return this.targetDeclaration; }
        }

        DeclarationInfo IAspectReference.AdviceDeclaration
        {
            get { return this.annotationClass; }
        }

        bool IAspectReference.IsTransformation
        {
            get { return false; }
        }

        public string Description { get; }

        public int LinesOfCodeAvoided { get; }

        string IAspectReference.Semantic
        {
            get { return null; }
        }

        public override string ToString()
        {
            return string.Format( "AspectAnnotation:{0} on {1} with {2}: {3}", this.annotationClass, this.targetDeclaration, this.arguments, this.Description);
        }
    }

	/// <summary>
	/// Represents an aspect class, identified by its type declaration within a solution.
	/// </summary>
	public class AspectInfo : IAspectClass
	{
        [System.ComponentModel.Browsable( false )]
		public AspectInstanceInfoCollection Instances { get; } = new AspectInstanceInfoCollection();
		public AdviceInfoCollection Advices { get; } = new AdviceInfoCollection();

		public AspectInfo(ISolutionInfo solution, TypeDeclarationInfo declaration )
		{
			this.Solution = solution;
			AspectDeclaration = declaration;
		}
		
		public ISolutionInfo Solution { get; }
		public TypeDeclarationInfo AspectDeclaration { get; }

        public override string ToString()
        {
            return "AspectClass:" + this.AspectDeclaration;
        }

		/// <summary>
		/// Removes this aspect from the solution-wide aspect database. AspectInstanceInfo.Unload
		/// calls it after the last instance is gone.
		/// </summary>
		internal void Unload()
		{
			this.Solution.AspectDb().Aspects.Remove( this );
        }
    }

    [DebuggerTypeProxy( typeof( EnumerableViewer<AspectInfo> ) )]
	public class AspectInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AspectInfo>
	{
        protected override DeclarationInfo GetKeyForItem( AspectInfo item )
		{
			return item.AspectDeclaration;
		}
	}

	/// <summary>
	/// One application of an aspect. It can be created unresolved, with DefinedOn as a plain code
	/// location, and be resolved to a declaration later.
	/// </summary>
	public class AspectInstanceInfo : IAspectInstance
	{
		public AspectTargetInfoCollection Targets { get; } = new AspectTargetInfoCollection();

		public AspectInstanceInfo( AspectInfo aspect, ICodeLocation definedOn, string id, bool resolved )
		{
			Aspect = aspect;
			DefinedOn = definedOn;
			Id = id;
			this.IsResolved = resolved;
		}

		IEnumerable<IAspectTarget> IAspectInstance.Targets => Targets;

        public AspectInfo Aspect { get; private set; }
		public ICodeLocation DefinedOn { get; private set; }
		public string Id { get; private set; }
		/// <summary>
		/// Removes this instance from its aspect, then unloads the aspect as well if that was its
		/// last instance.
		/// </summary>
		public void Unload()
		{
			Aspect.Instances.Remove(this);
			if ( Aspect.Instances.Count == 0 )
				Aspect.Unload();
        }

        public override string ToString()
        {
            return "AspectInstance:" + this.Aspect.AspectDeclaration;
        }

        /// <summary>
        /// Can be called only once: a second call, or a call on an instance created as resolved,
        /// throws InvalidOperationException. The declaration then becomes DefinedOn.
        /// </summary>
        public void ResolveTargetDeclaration( DeclarationInfo targetDeclaration )
        {
            if ( IsResolved )
            {
                throw new InvalidOperationException();
            }

            DefinedOn = targetDeclaration;
            IsResolved = true;
        }

        public bool IsResolved { get; private set; }
    }

    /// <summary>
    /// Based on the standard KeyedCollection and keyed by Id, so adding an instance whose Id is
    /// already present throws ArgumentException.
    /// </summary>
    [DebuggerTypeProxy( typeof( EnumerableViewer<AspectInstanceInfo> ) )]
    public class AspectInstanceInfoCollection : KeyedCollection<string, AspectInstanceInfo>
	{
        protected override string GetKeyForItem( AspectInstanceInfo item )
		{
			return item.Id;
		}

        /// <summary>
        /// KeyedCollection creates its lookup Dictionary only when the first item is added, so on
        /// an empty collection this returns null instead of throwing. If the id is missing,
        /// TryGetValue leaves item as null.
        /// </summary>
        public AspectInstanceInfo GetItem( string id )
        {
            if ( Dictionary == null )
                return null;

            Dictionary.TryGetValue( id, out var item );
            return item;
        }
    }

    public class AspectReferenceCollection : Collection<IAspectReference>
    {
    }

	/// <summary>
	/// The use of one aspect instance on one target declaration, with the join points the aspect
	/// produced there. Tags is kept as given.
	/// </summary>
	public class AspectTargetInfo : IAspectTarget, IAspectReference
	{
		public AspectTargetInfo( AspectInstanceInfo aspectInstance, DeclarationInfo targetDeclaration, string tags )
		{
			this.JoinPoints = new JoinPointInfoCollection();
			AspectInstance = aspectInstance;
			TargetDeclaration = targetDeclaration;
			this.Tags = tags;
        }

		public JoinPointInfoCollection JoinPoints { get; }
		public AspectInfo Aspect => AspectInstance.Aspect;
		public AspectInstanceInfo AspectInstance { get; }

		bool IAspectReference.IsTransformation => true;

		string IAspectReference.Semantic => null;

		/// <summary>
		/// Settable after construction, unlike the value on JoinPointInfo, which is fixed in its
		/// constructor.
		/// </summary>
		public int LinesOfCodeAvoided { get; set; }

		public DeclarationInfo TargetDeclaration { get; }
        IEnumerable<IAspectTransformation> IAspectTarget.Transformations => JoinPoints;
        DeclarationInfo IAspectReference.AdviceDeclaration => Aspect.AspectDeclaration;
        DeclarationInfo IAspectReference.TargetDeclaration => TargetDeclaration;
        public string Tags { get; }

		/// <summary>
		/// First detaches from the instance, which may cascade up to the aspect. Then each join
		/// point unloads, which may unload its advice. Last, the target leaves the aspect
		/// database's references. Aspect is still reachable afterwards because AspectInstance is
		/// kept.
		/// </summary>
		internal void Unload()
		{
			AspectInstance.Targets.Remove(this);
			if (AspectInstance.Targets.Count == 0)
				AspectInstance.Unload();

			foreach ( var joinPoint in JoinPoints )
			{
				joinPoint.Unload();
            }
            
            this.Aspect.Solution.AspectDb().RemoveAspectReference( this );
        }

        public override string ToString()
        {
            return "AspectTarget:" + this.Aspect.AspectDeclaration;
        }
    }

	[DebuggerTypeProxy(typeof(EnumerableViewer<AspectTargetInfo>))]
    public class AspectTargetInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AspectTargetInfo>
	{
		protected override DeclarationInfo GetKeyForItem( AspectTargetInfo item )
		{
			return item.TargetDeclaration;
		}
	}

	/// <summary>
	/// Debugger display proxy: it copies the collection into an array when shown, so the debugger
	/// lists items instead of collection internals.
	/// </summary>
	internal class EnumerableViewer<T>
	{
		public EnumerableViewer(IEnumerable<T> collection)
		{
			this.Values = new List<T>( collection ).ToArray();
		}

		public T[] Values { get; }
	}

    /// <summary>
    /// One transformation of a target declaration by one advice. Its aspect is reached through the
    /// owning AspectTarget.
    /// </summary>
    public class JoinPointInfo : IAspectReference, IAspectTransformation
    {
        DeclarationInfo IAspectReference.TargetDeclaration
        {
            get { return this.TargetDeclaration; }
        }

        TypeDeclarationInfo IAspectTransformation.AspectClass
        {
            get { return this.Aspect.AspectDeclaration; }
        }

        DeclarationInfo IAspectReference.AdviceDeclaration
        {
            get { return this.Advice.AdviceDeclaration; }
        }

        public AspectInfo Aspect
        {
            get { return this.AspectTarget.Aspect; }
        }

        bool IAspectReference.IsTransformation => true;

        public AspectTargetInfo AspectTarget { get; private set; }
        public DeclarationInfo TargetDeclaration { get; private set; }
        public AdviceInfo Advice { get; private set; }
        public int Ordinal { get; private set; }
        public string Semantic { get; private set; }
        /// <summary>
        /// False when the advice is declared by the aspect class itself, and true whenever the two
        /// declarations are not equal.
        /// </summary>
        public bool IsFromAspectProvider { get { return !this.Aspect.AspectDeclaration.Equals( this.Advice.AdviceDeclaration ); } }
        public string Description { get; private set; }
        public int LinesOfCodeAvoided { get; }
        public ITransformationCommand Command => null;

        public JoinPointInfo(
			[JetBrains.Annotations.NotNull] AspectTargetInfo aspectTarget,
            [Required] DeclarationInfo advisedDeclaration,
			AdviceInfo advice,
			int ordinal,
			string semantic,
			string description,
			int linesOfCodeAvoided)
		{
			AspectTarget		= aspectTarget;
			TargetDeclaration	= advisedDeclaration;
			Advice				= advice;
			Ordinal				= ordinal;
			Semantic			= semantic;
			LinesOfCodeAvoided = linesOfCodeAvoided;
			// A null description becomes an empty string, so ToString and callers never get null.
			Description		= description ?? "";
		}

		internal void Unload()
		{
			// The collection keys each join point by itself, so the item is its own key for
			// removal.
			Advice.JoinPoints.RemoveKey( this );
			if (Advice.JoinPoints.Count == 0)
				Advice.Unload();

            this.Aspect.Solution.AspectDb().RemoveAspectReference( this );
		}

        public override string ToString()
        {
            return string.Format( "JoinPoint Aspect={0}, Target={1}, Description={2}", Aspect.AspectDeclaration, TargetDeclaration, Description );
        }
    }

    [DebuggerTypeProxy( typeof( EnumerableViewer<JoinPointInfo> ) )]
    public class JoinPointInfoCollection : ConcurrentKeyedCollection<JoinPointInfo, JoinPointInfo>
    {
        /// <summary>
        /// Returning the item as its key makes the collection behave like a set, relying on
        /// JoinPointInfo's equality, which by default is reference equality.
        /// </summary>
        protected override JoinPointInfo GetKeyForItem( JoinPointInfo item )
        {
            return item;
        }
    }

    /// <summary>
    /// Stores Aspect information about a project and its references.
    /// </summary>
    public class ProjectAspectInfo
	{
		public IProjectTargetInfo Project { get; }
		public ProjectAspectInfo( [Required]  IProjectTargetInfo project )
        {
            Project = project;
		}
		
		public AssemblyDeclarationInfo Assembly { get; set; }

		/// <summary>
		/// Only drops the assembly. Project is read-only and stays set, so the object can be
		/// refilled by setting Assembly again.
		/// </summary>
		private void Clear()
		{
			TraceUtility.TraceInformation( "Clearing project {0}.", Project.Name );
			Assembly = null;
		}

		/// <summary>
		/// Writes a trace message and then clears; nothing outside this file is unloaded.
		/// </summary>
		internal void Unload()
		{
			TraceUtility.TraceInformation( "Unloading project {0}.", Project.Name );
			Clear();
		}
	}
}
