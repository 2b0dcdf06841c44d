/*
 * Builds the server endpoint addresses used elsewhere and opens web pages for account, payment,
 * ad, notice and home destinations in the default browser. The two server bases come from
 * environment variables, with built-in defaults when a variable is unset, and each endpoint field
 * is one of those bases plus a fixed path. The account and payment openers add a key built from
 * the machine's CPU and disk serials plus the user id and token held by the MemberServer
 * singleton. Every opener except the direct-link branch of GoToAdPage catches and discards all
 * exceptions, so a failed launch has no visible effect.
 */
using System;
using System.Windows;

namespace PeldaVio
{
	class ConstServerUrl
	{
		/// <summary>
		/// Static readonly initializers run once when the type is first used, so changing the
		/// variable later has no effect until the process restarts.
		/// </summary>
		private static readonly String USER_SERVER_URL = Environment.GetEnvironmentVariable("PELDAVIO_USER_SERVER_URL") ?? "https://user.mediaportal.example/portal-api";
		private static readonly String MEDIA_SERVER_URL = Environment.GetEnvironmentVariable("PELDAVIO_MEDIA_SERVER_URL") ?? "https://app.mediaportal.example/portal-app";
		
		/// <summary>
		/// Page routes are appended after the fragment marker, so the path part is read by the
		/// front end in the browser and is not sent to the server.
		/// </summary>
		private static readonly String FRONT_VIEW_URL = "https://user.mediaportal.example/#";

		// 发送连接
		public static readonly String SEND_PHONE_CODE_URL = USER_SERVER_URL + "/user/sendMobileCode";

		// 使用手机获取的验证码登陆
		public static readonly String USER_LOGIN_URL = USER_SERVER_URL + "/user/mobileCodeAppLogin";
		// 使用保存的token重新打开
		public static readonly String USER_APP_RE_LOGIN_URL = USER_SERVER_URL + "/user/appLogin";

		// 发送信息
		public static readonly String MEDIA_INFO_UPLOAD_URL = MEDIA_SERVER_URL + "/info";

		// 不登录的信息发送
		public static readonly String NOONE_LOGIN_URL = MEDIA_SERVER_URL + "/getInfo";

		// 获取热门数据
		public static readonly String GET_HOT_PLAY_LIST = MEDIA_SERVER_URL + "/list/hotPlayList";

		// 窗口前端跳转
		public static void GoToUserPage()
		{
			try
			{
				String url = FRONT_VIEW_URL + "/user?frommethod=1";
				MemberServer server = MemberServer.GetInstance();
				// Escaping matters because the combined text may contain characters such as +, /
				// or =, which would otherwise break or alter the query string.
				url = url + "&key=" + Uri.EscapeDataString(PeldaVio.EncryptionUtils.GetAppToWebText(MachineUtils.CpuSerialNumber, MachineUtils.DiskSerialNumber, server.UserId, server.Token));
				System.Diagnostics.ProcessStartInfo sInfo = new System.Diagnostics.ProcessStartInfo(url);
				// UseShellExecute must be true for a URL to open in the default browser; on .NET
				// Core and later it defaults to false, and Process.Start would then fail on a URL.
				sInfo.UseShellExecute = true;
				System.Diagnostics.Process.Start(sInfo);
			}
			catch
			{ }
		}

		/// <summary>
		/// Dispatches on the ad's action type: 1 opens the home page, 2 opens the purchase page for
		/// memberBuyType, and 1000 opens actionUrl itself; any other value does nothing.
		/// </summary>
		public static void GoToAdPage(int actionType, string actionUrl, int memberBuyType)
		{
			if (actionType == 1)
				GoToMainAdPage();
			else if (actionType == 2)
				GoToBuyMember(memberBuyType);
			else if (actionType == 1000)
			{
				Uri actionUri;
				// Only absolute http or https links are launched, so a null, relative or malformed
				// value, or another scheme such as a file path, returns silently. This branch has
				// no try block, so an exception from Process.Start reaches the caller.
				if (!Uri.TryCreate(actionUrl, UriKind.Absolute, out actionUri) ||
					(actionUri.Scheme != Uri.UriSchemeHttp && actionUri.Scheme != Uri.UriSchemeHttps))
					return;
				// AbsoluteUri passes the parsed, normalized and escaped form of the link rather
				// than the raw input string.
				System.Diagnostics.ProcessStartInfo sInfo = new System.Diagnostics.ProcessStartInfo(actionUri.AbsoluteUri);
				sInfo.UseShellExecute = true;
				System.Diagnostics.Process.Start(sInfo);
			}
		}


		public static void GoToBuyMember(int type)
		{
			try
			{
				String url = FRONT_VIEW_URL + "/pay";
				// Type 0, 1 or 2 picks the query value; for example, type 1 gives /pay?type=1.
				if (type == 0)
					url += "?type=0";
				else if (type == 1)
					url += "?type=1";
				else if (type == 2)
					url += "?type=2";

				// A MemberFlag of -1 gets frommethod=200 and no key. Any other value gets
				// frommethod=1 and the same key that GoToUserPage builds.
				if (MemberServer.GetInstance().MemberFlag == -1)
				{
					url += "&frommethod=200";
				}
				else
				{
					url += "&frommethod=1";
					MemberServer server = MemberServer.GetInstance();
					url = url + "&key=" + Uri.EscapeDataString(PeldaVio.EncryptionUtils.GetAppToWebText(MachineUtils.CpuSerialNumber, MachineUtils.DiskSerialNumber, server.UserId, server.Token));
				}

				System.Diagnostics.ProcessStartInfo sInfo = new System.Diagnostics.ProcessStartInfo(url);
				sInfo.UseShellExecute = true;
				System.Diagnostics.Process.Start(sInfo);
			}
			catch
			{ }
		}

		public static void GoToMainAdPage()
		{
			try
			{
				String url = "https://www.mediaportal.example/";
				System.Diagnostics.ProcessStartInfo sInfo = new System.Diagnostics.ProcessStartInfo(url);
				sInfo.UseShellExecute = true;
				System.Diagnostics.Process.Start(sInfo);
			}
			catch
			{ }
		}

		public static void GoToUserNote(int type)
		{
			try
			{
				String url = "";
				// Types 0, 1 and 2 pick the user, privacy-agreement and member notice pages.
				if (type == 0)
					url = "https://user.mediaportal.example/note/user.html";
				else if (type == 1)
					url = "https://user.mediaportal.example/note/privacyAgreement.html";
				else if (type == 2)
					url = "https://user.mediaportal.example/note/member.html";

				System.Diagnostics.ProcessStartInfo sInfo = new System.Diagnostics.ProcessStartInfo(url);
				sInfo.UseShellExecute = true;
				System.Diagnostics.Process.Start(sInfo);
			}
			catch
			{ }
		}

		public static void GoToMainWeb()
		{
			try
			{
				String url = "https://www.mediaportal.example/";
				System.Diagnostics.ProcessStartInfo sInfo = new System.Diagnostics.ProcessStartInfo(url);
				sInfo.UseShellExecute = true;
				System.Diagnostics.Process.Start(sInfo);
			}
			catch
			{ }
		}
	}
}
