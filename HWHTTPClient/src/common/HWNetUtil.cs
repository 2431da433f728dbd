/*
 * Asks the Windows wininet function InternetGetConnectedState whether the machine is online,
 * either once or repeatedly, and ignores the connection flags it returns.
 */
using System;
using System.Runtime.InteropServices;

namespace HWHTTPClient.common
{
	 public class HWNetUtil
	{
		[DllImport("wininet.dll")]
		private extern static bool InternetGetConnectedState(out int connectionDescription, int reservedValue);
		/**
		 * 检查当前机器是否连网
		 */
		public static bool isConnected()
		{
			int i = 0;
			return HWNetUtil.InternetGetConnectedState(out i, 0);
		}

		/**
		 * 检查当前机器是否连网
		 * 参数maxCheckTimes--判断是否连网的次数
		 * 参数interval4Seconds--没有连网时的重试间隔
		 */
		public static bool isConnected(int maxCheckTimes,int interval4Seconds)
		{
			bool ret = false;
			for (int i = 0; i < maxCheckTimes; i++)
			{
				ret = HWNetUtil.isConnected();//判断是否连网
				if (ret)
				{
					break;
				}
				System.Threading.Thread.Sleep(interval4Seconds * 1000);//休眠
			}
			
			// If every check fails this throws instead of returning false. With maxCheckTimes at
			// 0, no check runs and it throws at once.
			if (!ret)
			{
				throw new Exception("网络错误，请稍后重试！");
			}
			return ret;
		}

	}
}
