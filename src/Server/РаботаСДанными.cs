/*
 * Declares an empty internal class; it has no members.
 */
using System.Net.Sockets;

namespace Server
{
	internal class РаботаСДанными
	{
	}
}
