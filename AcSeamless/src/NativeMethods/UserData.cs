/*
 * Wraps two exports of userdata.dll: one reports whether the install is secondary, the other fills
 * a UTF-16 buffer with the current product name, which GetProductName returns as a string.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Autodesk.AutoCAD.AcSeamless.NativeMethods
{ 
	static class UserData
	{
		#region DLL Imports

		[DllImport("userdata.dll", EntryPoint = "?acudGetCurrentProduct@@YGIPA_WK@Z", CallingConvention = CallingConvention.StdCall)]
		private static extern UInt32 acudGetCurrentProduct([MarshalAs(UnmanagedType.LPWStr)]StringBuilder sb, Int32 size);


		[DllImport("userdata.dll", EntryPoint = "?acudIsSecondaryInstall@@YG_NXZ", CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.I1)]
		public static extern bool acudIsSecondaryInstall();
		#endregion DLL Imports
		public static string GetProductName()
		{
			// The buffer capacity and the size passed to the native call are both 100 characters.
			StringBuilder sb = new StringBuilder(100);
			acudGetCurrentProduct(sb, 100);
			return sb.ToString();
		}

	}
}
