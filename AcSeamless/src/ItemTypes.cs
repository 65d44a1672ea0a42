/*
 * Serializable enumeration of three UI framework kinds: WPF, MFC, WinForms.
 */
using System;

namespace Autodesk.AutoCAD.AcSeamless
{
	[Serializable]
	public enum ItemTypes
	{
		WPF
		,MFC
		,WinForms
	}
}
