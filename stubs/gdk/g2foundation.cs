// Stands in for the recorder SDK's native library (G2ClientGDKx86.dll) and the recorder it
// connects to: texts for reasons and errors, and the free disk space of a path.
using System;
using System.IO;

namespace GDK
{
	public partial class g2foundation
	{
		public static string get_string_disconnect_reason(G2DISCONNECT_REASON.TYPE reason)
		{
			switch (reason)
			{
				case G2DISCONNECT_REASON.TYPE.NORMAL:
					return "The connection was closed.";
				case G2DISCONNECT_REASON.TYPE.HOST_UNREACHABLE:
					return "The host could not be reached.";
				case G2DISCONNECT_REASON.TYPE.SERVICE_UNAVAILABLE:
					return "The recorder service is not available.";
				case G2DISCONNECT_REASON.TYPE.LOGIN_FAILED:
					return "Login failed: unknown user or wrong password.";
				case G2DISCONNECT_REASON.TYPE.CONNECTION_LOST:
					return "The connection was lost.";
				default:
					return "Unknown reason (" + (int)reason + ").";
			}
		}

		public static string get_string_dvrns_error(int error)
		{
			return error == 0 ? "No name-service error." : "Name-service lookup failed (error " + error + ").";
		}

		// bytes free to the user on the drive of path; 0 when it can't be told
		public static ulong get_disk_free_space(string path)
		{
			try
			{
				return (ulong)new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
			}
			catch (Exception)
			{
				return 0;
			}
		}
	}
}
