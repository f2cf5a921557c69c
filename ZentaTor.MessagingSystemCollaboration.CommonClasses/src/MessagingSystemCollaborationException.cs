/*
 * Exception type for this library that carries only a message.
 */
using System;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses
{
	/// <summary>
	/// Summary description for MessagingSystemCollaborationException.
	/// </summary>
	public class MessagingSystemCollaborationException : Exception
	{
		
		public MessagingSystemCollaborationException(string message) : base(message) {}
	}
}
