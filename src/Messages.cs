/*
 * Empty class whose type locates the installer's message resources.
 */
using System.Resources;

namespace MMCustomAction
{
	public class Messages
	{
		public Messages()
		{
		}
	}

}
