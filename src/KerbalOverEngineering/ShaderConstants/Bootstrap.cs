/*
 * Loads the extracted native library, runs its install entry point and switches it to mode 1. It
 * switches back to mode 0 on failure, destruction or quit. Awake checks the setting, extracts the
 * assets through NativeAssets and resolves both exports by name. It keeps the mode delegate in a
 * field so that the later callbacks can reach it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using KerbalOverEngineering.Options;
using UnityEngine;

namespace KerbalOverEngineering.ShaderConstants {
	public sealed class Bootstrap : MonoBehaviour {
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int Install();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int Select(int mode);
		private Select select;

		[DllImport("kernel32", CharSet=CharSet.Unicode)]
		private static extern IntPtr LoadLibraryW(string path);
		[DllImport("kernel32", CharSet=CharSet.Ansi)]
		private static extern IntPtr GetProcAddress(IntPtr module, string name);

		public void Awake() {
			if (!Settings.Enabled("Rendering.ShaderConstantUpdates")) { UnityEngine.Object.Destroy(gameObject); return; }
			try {
				string root = NativeAssets.Extract(Assembly.GetExecutingAssembly());
				IntPtr module = LoadLibraryW(Path.Combine(root, "RalnotraUniformKernel.dll"));
				if (module == IntPtr.Zero) throw new InvalidOperationException("Uniform native loader failed");
				Install install = (Install)Marshal.GetDelegateForFunctionPointer(GetProcAddress(module, "InstallUniformKernel"), typeof(Install));
				select = (Select)Marshal.GetDelegateForFunctionPointer(GetProcAddress(module, "SetUniformKernelMode"), typeof(Select));
				int status = install();
				// Mode 1 is requested only after install returned 0. A nonzero result from either
				// call goes to the catch, which sets mode 0 if the delegate was already bound.
				if (status != 0 || select(1) != 0) throw new InvalidOperationException("Uniform native initialization failed: " + status);
				Debug.Log("[RALNOTRA ShaderConstants] SSE2 constant updates enabled");
			}
			catch (Exception error) {
				if (select != null) select(0);
				Debug.LogError("[RALNOTRA ShaderConstants] original Unity path retained: " + error);
				UnityEngine.Object.Destroy(gameObject);
			}
		}

		public void OnDestroy() { if (select != null) select(0); }
		public void OnApplicationQuit() { if (select != null) select(0); }
	}
}
