/*
 * Exception thrown by TimelineSynchronizationService when local and remote change histories cannot
 * be reconciled; it offers the standard constructors, including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace CyveTor.Client
{
	[Serializable]
	public class TimelineSynchronizationException : Exception
	{
		public TimelineSynchronizationException()
		{
		}

		public TimelineSynchronizationException(string message)
			: base(message)
		{
		}

		public TimelineSynchronizationException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected TimelineSynchronizationException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}
	}
}
