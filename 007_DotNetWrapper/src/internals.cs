/*
 * Supplies support types for the module's load and unload. ModuleLoadExceptionHandlerException
 * pairs a primary exception, passed as InnerException, with a second NestedException, keeps both
 * across serialization and prints both. ModuleUninitializer is a single lock-guarded stack of
 * EventHandlers built by its static constructor; it subscribes to the current AppDomain's
 * DomainUnload and ProcessExit and, when either fires, calls every handler added through
 * AddHandler, newest first. OpenMPWithMultipleAppdomainsException has only its constructors.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

		private Exception _nestedException;

		/// <summary>
		/// Reads back the entry GetObjectData writes, so the "NestedException" key must match in
		/// both places.
		/// </summary>
		protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
		}

		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
			: base(message, innerException)
		{
			NestedException = nestedException;
		}

		public Exception NestedException
		{
			get
			{
				return _nestedException;
			}
			set
			{
				_nestedException = value;
			}
		}

		public override string ToString()
		{
			// A missing inner or nested exception becomes an empty string, so its section still
			// prints, just empty.
			string text = (InnerException != null) ? InnerException.ToString() : string.Empty;
			string text2 = (NestedException != null) ? NestedException.ToString() : string.Empty;
			// Fills {0} type, {1} message, {2} primary text, {3} nested text; e.g. no inner and
			// nested X gives an empty primary section and X.ToString() in the nested one.
			return string.Format("\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n", new object[4]
			{
				GetType(),
				(Message != null) ? Message : string.Empty,
				text,
				(text2 != null) ? text2 : string.Empty
			});
		}

		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Base data goes in first, then the nested exception under the key the protected
			// constructor reads.
			base.GetObjectData(info, context);
			info.AddValue("NestedException", NestedException, typeof(Exception));
		}
	}

	/// <summary>
	/// Deriving from Stack makes the handlers run last-in, first-out.
	/// </summary>
	internal class ModuleUninitializer : Stack
	{
		/// <summary>
		/// Guards pushes and the unload walk, so the stack never changes while being enumerated.
		/// </summary>
		private static object @lock;

		internal static ModuleUninitializer _ModuleUninitializer;

		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				// lockTaken tells the finally block whether the lock was acquired, so Exit runs
				// only then.
				Monitor.Enter(@lock, ref lockTaken);
				// Prepares the handler's code now, at registration, instead of when unload calls
				// it.
				RuntimeHelpers.PrepareDelegate(handler);
				Push(handler);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(@lock);
				}
			}
		}

		[SecurityCritical]
		static ModuleUninitializer()
		{
			// The lock exists before the instance, so it is ready before any handler or event can
			// use it.
			@lock = new object();
			_ModuleUninitializer = new ModuleUninitializer();
		}

		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			// One delegate serves both events; the stack is not popped while handlers run.
			EventHandler value = SingletonDomainUnload;
			AppDomain.CurrentDomain.DomainUnload += value;
			AppDomain.CurrentDomain.ProcessExit += value;
		}

		[SecurityCritical]
		[PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				Monitor.Enter(@lock, ref lockTaken);
				// Enumeration starts at the top: handlers added as A then B run as B, then A.
				IEnumerator enumerator = GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						((EventHandler)enumerator.Current)(source, arguments);
					}
				}
				finally
				{
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(@lock);
				}
			}
		}
	}

	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : Exception
	{
		protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public OpenMPWithMultipleAppdomainsException()
		{
		}
	}
}
