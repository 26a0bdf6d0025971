/*
 * Reads the conference service port, user and password from an INI file under the application's
 * Bin folder when the application starts. Each non-empty value is pushed into PhoneSystem's static
 * settings. The INI lookup goes through the Win32 GetPrivateProfileStringA call.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Runtime.InteropServices;
using System.IO;
using TCX.Configuration;

public class Global : System.Web.HttpApplication
{
	public Global()
	{
	}
	/// <summary>
	/// Uses the ANSI variant, so the returned bytes are in the system default code page.
	/// </summary>
	[DllImport("kernel32")]
	private static extern int GetPrivateProfileStringA(string lpAppName, string keyName, string def, byte[] lpReturnedString, int size, string filePath);

	private void Application_Start(Object sender, EventArgs e)
	{
		// This application-state entry works as a run-once flag. It is added only after all three
		// keys are read, so a start that throws before then leaves the block to run again.
		if (Application["confPort"] == null)
		{
			string txtCfg = System.IO.Path.GetFullPath(System.IO.Path.Combine(Utils.AppPath, "Bin\\BRIVOLIAPhoneSystem.ini"));
			string conf_p = GetPrivateProfileSectString("ConfService", "ConfPort", txtCfg, string.Empty);
			if (!string.IsNullOrEmpty(conf_p))
			{
				int iPort = 0;
				// A non-numeric port leaves iPort at 0, and that 0 is still assigned.
				int.TryParse(conf_p.Trim(), out iPort);
				PhoneSystem.CfgServerPort = iPort;
			}
			conf_p = GetPrivateProfileSectString("ConfService", "confUser", txtCfg, string.Empty);
			if (!string.IsNullOrEmpty(conf_p))
				PhoneSystem.CfgServerUser = conf_p;

			conf_p = GetPrivateProfileSectString("ConfService", "confPass", txtCfg, string.Empty);
			if (!string.IsNullOrEmpty(conf_p))
				PhoneSystem.CfgServerPassword = conf_p;

			Application.Add("confPort", "confPort");
		}
	}

	private void Application_End(Object sender, EventArgs e)
	{
	}

	private void Application_Error(Object sender, EventArgs e)
	{
	}

	private void Session_Start(Object sender, EventArgs e)
	{
	}

	private void Session_End(Object sender, EventArgs e)
	{
	}


	/// <summary>
	/// Fills a 255-byte buffer with the value, or with defaultStr when the key is missing, decodes
	/// it with the default code page and keeps the text before the first NUL. For example,
	/// "8080\0\0..." becomes "8080". Any exception yields an empty string.
	/// </summary>
	public static string GetPrivateProfileSectString(string sectName, string keyName, string filePath, string defaultStr)
	{
		string sRet = string.Empty;
		byte[] tBuffer = new byte[255];
		try
		{
			GetPrivateProfileStringA(sectName, keyName, defaultStr, tBuffer, tBuffer.Length, filePath);
			string sValue = System.Text.Encoding.Default.GetString(tBuffer);
			string[] arr = sValue.Split(new char[] { '\0' });
			if (arr.Length > 0)
				sRet = arr[0];
		}
		catch (Exception)
		{
		}
		return sRet;
	}
}
