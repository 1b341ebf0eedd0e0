using System;
using System.Runtime.Serialization;

namespace CrtImplementationDetails
{
	// The C++/CLI runtime's base exception for a failure while a mixed-mode module loads;
	// ModuleLoadExceptionHandlerException (internals.cs) derives from it.
	[Serializable]
	internal class ModuleLoadException : Exception
	{
		/// <summary>
		/// Rebuilds the exception from SerializationInfo, which a [Serializable] exception needs in
		/// order to be deserialized.
		/// </summary>
		protected ModuleLoadException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public ModuleLoadException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
