/*
 * Adds an "&&ipv4" suffix to host strings and returns every address unchanged as IPv4
 * (InterNetwork).
 */
using System.Net.Sockets;

namespace common
{
	public class IPv6
	{
		public static string GetIPv6(string mHost)
		{
			return mHost + "&&ipv4";
		}

		public static void ResolveAddress(string serverIp, out string newServerIp, out AddressFamily mIPType)
		{
			mIPType = AddressFamily.InterNetwork;
			newServerIp = serverIp;
		}
	}
}
