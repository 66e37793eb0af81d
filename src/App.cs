/*
 * Wraps native functions from coredll and toolhelp so managed code can work with windows, the work
 * area, registry values under the current user's key, events, processes, kernel I/O control codes
 * and a named mutex. Utilities gathers the imports and thin helpers that open a handle, make one
 * or two native calls and close the handle again in a finally block, returning the raw Win32
 * status code. Process takes a Toolhelp snapshot and decodes each raw process entry from a byte
 * buffer into a small read-only object that can also terminate its process. RECT is the rectangle
 * layout passed by reference to the window and work-area calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;

namespace DorviNor
{
	/// <summary>
	/// Static holder for constants, native imports and registry, process and event helpers. Most
	/// helpers return the native status code unchanged, so 0 (ERROR_SUCCESS) means success and any
	/// other value is the error reported by the call.
	/// </summary>
	public class Utilities
	{
		#region Constants
		/// <summary>
		/// Action codes for SystemParametersInfo: set and get the desktop work area, plus flags
		/// that persist the change and broadcast it.
		/// </summary>
		public const int SPI_SETWORKAREA = 47;
		public const int SPI_GETWORKAREA = 48;
		public const int SPIF_UPDATEINIFILE = 0x1;
		public const int SPIF_SENDCHANGE = 0x2;
		public const int SW_HIDE = 0;
		public const int SW_SHOW = 5;
		public const int ERROR_SUCCESS = 0;
		/// <summary>
		/// Device types fed into CTL_CODE; softReset builds its control code from FILE_DEVICE_HAL.
		/// </summary>
		public const uint FILE_DEVICE_HAL				= 257;
		public const uint FILE_DEVICE_CONSOLE           = 258;
		public const uint FILE_DEVICE_PSL				= 259;
		//
		public const uint METHOD_BUFFERED               = 0;
		/// <summary>
		/// Transfer methods occupy the lowest two bits of a control code built by CTL_CODE.
		/// </summary>
		public const uint METHOD_IN_DIRECT               = 1;
		public const uint METHOD_OUT_DIRECT              = 2;
		public const uint METHOD_NEITHER                 = 3;
		//
		public const uint FILE_ANY_ACCESS               = 0;
		public const uint FILE_READ_ACCESS          = ( 0x0001 );    // file & pipe
		public const uint FILE_WRITE_ACCESS         = ( 0x0002 );    // file & pipe
		
		/// <summary>
		/// Last-error value that IsInstanceRunning checks after creating its named mutex.
		/// </summary>
		public const int ERROR_ALREADY_EXISTS = 183;
		/// <summary>
		/// Message number sent with SendMessage to replace the selection in an edit control.
		/// </summary>
		public const uint EM_REPLACESEL = 0x00C2;
		#endregion

		#region Static variables
		public static int Width; 
		public static int Height;
		/// <summary>
		/// Predefined root key handles; every registry helper below works only under HKCU.
		/// </summary>
		public static UIntPtr HKCR = new UIntPtr(0x80000000);
		public static UIntPtr HKCU = new UIntPtr(0x80000001);
		public static UIntPtr HKLM = new UIntPtr(0x80000002);
		public static UIntPtr HKU = new UIntPtr(0x80000003);
		#endregion

		#region Structures
		#endregion

		#region P/Invoke Win32 API
		#region Secondary display
		[DllImport("coredll.dll")]
		// Find window.
		public static extern IntPtr FindWindowW(string lpClassName, string lpWindowName);
		[DllImport("coredll.dll")]
		// Move window.
		public static extern int MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, int bRepaint);
		[DllImport("coredll.dll")]
		//SHOW WINDOWS
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
		[DllImport("coredll.dll")]
		//ENABLE WINDOWS
		public static extern bool EnableWindow(IntPtr hwnd, bool enabled);
		#endregion

		#region Work area
		[DllImport("coredll.dll")]
		// Set window rectangle.  
		public static extern int SetRect(ref RECT lprc, int xLeft, int yTop, int xRight, int yBottom);
		[DllImport("coredll.dll")]
		// Get window rectangle.  
		public static extern int GetWindowRect(IntPtr hWnd, ref RECT lpRect);
		[DllImport("coredll.dll")]
		// Get desktop work area.  
		public static extern int SystemParametersInfo(int uiAction, int uiParam, ref RECT pvParam, int fWinIni);
		#endregion

		#region Window and process
		[DllImport("coredll.dll")]
		// Get window and process ID.  
		public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);
		#endregion

		#region Registry
		#region Registry creates
		/// <summary>
		/// Access mask bits passed as samDesired; the helpers below always pass None.
		/// </summary>
		public enum KeyAccess : uint
		{
			None = 0,
			QueryValue = 0x0001,
			SetValue = 0x0002,
			CreateSubKey = 0x0004,
			EnumerateSubKeys = 0x0008,
			Notify = 0x0010,
			CreateLink = 0x0020
		}

		/// <summary>
		/// Creates the key or opens it if present; the opened handle comes back in phkResult and
		/// must be closed with RegCloseKey.
		/// </summary>
		[DllImport("coredll.dll", SetLastError=true)]
		public static extern int RegCreateKeyEx(UIntPtr hkey,
			string lpSubKey,
			uint Reserved,
			StringBuilder lpClass,
			uint dwOptions,
			KeyAccess samDesired,
			IntPtr lpSecurityAttributes,
			ref UIntPtr phkResult,
			ref uint lpdwDisposition);
		#endregion

		#region Registry deletes

		[DllImport("coredll.dll", SetLastError=true)]
		public static extern int RegDeleteKey(UIntPtr hkey,
			string subkeyName);
		#endregion

		#region Registry value queries

		/// <summary>
		/// The registry Types used by MSDN
		/// </summary>
		public enum KeyType : uint
		{
			None = 0,
			String = 1,
			Dword = 4
		}

		/// <summary>
		/// Opens an existing key; unlike RegCreateKeyEx it fails if the key is absent, and that
		/// error code is what the value helpers return.
		/// </summary>
		[DllImport("coredll.dll", SetLastError=true)]
		public static extern int RegOpenKeyEx(UIntPtr hkey,
			string lpSubKey,
			uint ulOptions,
			KeyAccess samDesired,
			ref UIntPtr phkResult);

		/// <summary>
		/// Called once with a null lpData to learn the size in lpcbData, then again with a buffer
		/// of that size.
		/// </summary>
		[DllImport("coredll.dll", SetLastError=true)]
		public static extern int RegQueryValueEx(UIntPtr hkey,
			string lpValueName,
			IntPtr lpReserved,
			ref KeyType lpType,
			byte[] lpData,
			ref uint lpcbData);

		#endregion 

		#region Registry closes and sets

		/// <summary>
		/// Writes raw bytes; cbData is the byte count, so a Unicode string of n characters without
		/// terminator takes 2n.
		/// </summary>
		[DllImport("coredll.dll", SetLastError=true)]
		public static extern int RegSetValueEx(UIntPtr hkey,
			string lpValueName,
			uint Reserved,
			KeyType dwType,
			byte[] lpData,
			uint cbData);
				    
		/// <summary>
		/// Same native entry point as RegSetValueEx, but the data buffer is an int passed by
		/// reference, so cbData says how many of its bytes are written.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="RegSetValueEx", SetLastError=true)]
		public static extern int RegSetValueEx2(UIntPtr hkey,
			string lpValueName,
			uint Reserved,
			KeyType dwType,
			ref int lpData,
			uint cbData);

		[DllImport("coredll.dll", SetLastError=true)]
		public static extern int RegDeleteValue(UIntPtr hkey,
			string valueName);
		#endregion

		#region Registry closes
		/// <summary>
		/// Every helper that gets a key handle closes it here in its finally block, including on
		/// early return.
		/// </summary>
		[DllImport("coredll.dll", SetLastError=true)]
		public static extern int RegCloseKey(UIntPtr hkey);
		#endregion
		#endregion
		#region Shell dialogs
		[DllImport("coredll.dll")]
		public static extern int ShellExecuteEx(SHELLEXECUTEEX ex);
		#endregion
		#region Buffer
		[DllImport("coredll.dll")]
		public static extern IntPtr LocalAlloc(int flags, int size);
		[DllImport("coredll.dll")]
		public static extern void LocalFree(IntPtr ptr);
		#endregion
		#region Events
		/// <summary>
		/// Values handed to EventModify; Pulse is 1, Reset 2 and Set 3 by the implicit numbering.
		/// </summary>
		private enum EventAction : uint
		{
			EVENT_PULSE = 1,
			EVENT_RESET,
			EVENT_SET
		}
		/// <summary>
		/// Returns an event handle; when lpName is given, the same named event can be opened by
		/// other callers.
		/// </summary>
		[DllImport("coredll.dll", SetLastError=true)]
		public static extern IntPtr CreateEvent(
			IntPtr lpEventAttributes,
			bool bManualReset,
			bool bInitialState,
			string lpName);
		[DllImport("coredll.dll")]
		public static extern int GetLastError();
		/// <summary>
		/// Blocks until the handle is signalled or Wait milliseconds pass; CreateProcessWait passes
		/// -1 to wait without limit.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern int WaitForSingleObject(IntPtr Handle, int Wait);
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int EventModify(IntPtr hEvent, EventAction action);
		[DllImport("coredll.dll")]
		public static extern void MessageBeep(uint BeepType);
		[DllImport("coredll.dll", SetLastError=true)]
		public static extern bool CloseHandle(IntPtr hObject);
		#endregion
		#region System Metric
		[DllImport("coredll.dll")]
		public static extern int GetSystemMetrics(int qcode);
		#endregion
		#region Send Messages
		[DllImport("coredll.dll")]
		public static extern int SendMessage(
			IntPtr hwnd,
			uint msg,
			uint wParam,
			uint lParam
			);
		#endregion
		#region Process class
		/// <summary>
		/// Declared as a class so the native CreateProcess fills the caller's instance in place
		/// with the new process and thread handles and ids.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class ProcessInfo
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public int ProcessId;
			public int ThreadId;
		}

		/// <summary>
		/// Private raw import; callers go through the managed CreateProcess and CreateProcessWait
		/// overloads below, which always pass null startup info and no creation flags.
		/// </summary>
		[DllImport("CoreDll.DLL",SetLastError=true)]
		private extern static int CreateProcess(string imageName, string cmdLine , IntPtr lpProcessAttributes,
			IntPtr lpThreadAttributes, int boolInheritHandles, int dwCreationFlags, IntPtr lpEnvironment,
			IntPtr lpszCurrentDir,byte[] si,ProcessInfo pi );
		#endregion
		#region Kernal I/O
		/// <summary>
		/// Sends a control code built by CTL_CODE to the kernel; softReset calls it with no input
		/// or output buffers.
		/// </summary>
		[DllImport("Coredll.dll")]
		public static extern uint 
			KernelIoControl( 
			uint dwIoControlCode,
			IntPtr lpInBuf, 
			uint nInBufSize,
			IntPtr lpOutBuf,
			uint nOutBufSize,
			ref uint lpBytesReturned
			);
		#endregion
		#region Mutex
		/// <summary>
		/// Returns the mutex handle as an int, with 0 meaning failure; SetLastError lets
		/// Marshal.GetLastWin32Error report ERROR_ALREADY_EXISTS.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="CreateMutexW", SetLastError=true)]
		public extern static int CreateMutex(IntPtr lpMutexAttributes, bool InitialOwner, string MutexName);
		#endregion
		/// <summary>
		/// Returns the window that currently holds mouse capture; GetHWND relies on this to find a
		/// control's handle.
		/// </summary>
		[DllImport("coredll", EntryPoint = "GetCapture")]
		private static extern IntPtr GetCapture();
		[DllImport("coredll")]
		public static extern int SendMessage(IntPtr hWnd, uint Msg, bool WParam, string LParam);

		#endregion
		#region Constructors
		#endregion

		#region Utilities
		/// <summary>
		/// Creates or opens keyName under HKCU and returns the status of RegCreateKeyEx; the handle
		/// is only needed for the call, so it is closed at once.
		/// </summary>
		public static int CreateKey(string keyName)
		{
			UIntPtr hkResult = UIntPtr.Zero;
			uint lpdwDisposition = 0;
			try
			{
				// A key that already exists is not an error here; the disposition value is
				// received but ignored.
				return RegCreateKeyEx(HKCU,
					keyName,
					0,
					null,
					0,
					Utilities.KeyAccess.None,
					IntPtr.Zero,
					ref hkResult,
					ref lpdwDisposition);
			}
			finally
			{
				// hkResult stays zero if the call failed, so nothing is closed in that case.
				if (UIntPtr.Zero != hkResult)
				{
					RegCloseKey(hkResult);
				}
			}
		}

		/// <summary>
		/// Deletes keyName directly under HKCU and returns the native status.
		/// </summary>
		public static int DeleteKey(string keyName)
		{
			return RegDeleteKey(HKCU, keyName);
		}

		/// <summary>
		/// Stores stringData as a string value in an existing key; if the key cannot be opened, its
		/// error code is returned and nothing is written.
		/// </summary>
		public static int CreateValueString(string keyName, string valueName, string stringData)
		{
			UIntPtr hkResult = UIntPtr.Zero;
			try
			{
				int lResult = RegOpenKeyEx(HKCU, 
					keyName, 
					0, 
					Utilities.KeyAccess.None, 
					ref hkResult);

				if (ERROR_SUCCESS != lResult)
				{
					return lResult;
				}


				// UTF-16 bytes without a terminator, for example "ab" gives 4 bytes, and that
				// length is passed as cbData.
				byte[]  rgb_String_Data = Encoding.Unicode.GetBytes(stringData);
				return RegSetValueEx(hkResult, 
					valueName,
					0,  
					Utilities.KeyType.String,
					rgb_String_Data,
					(uint)rgb_String_Data.Length);
			}
			finally
			{
				if (UIntPtr.Zero != hkResult)
				{
					RegCloseKey(hkResult);
				}
			}

		}

		/// <summary>
		/// Same open, write, close sequence as CreateValueString, but writes four bytes with the
		/// Dword type.
		/// </summary>
		public static int CreateValueDWORD(string keyName, 
			string valueName, 
			uint dwordData)
		{
			UIntPtr hkResult = UIntPtr.Zero;
			try
			{
				int lResult = RegOpenKeyEx(HKCU, keyName, 
					0, 
					Utilities.KeyAccess.None, 
					ref hkResult);

				if (ERROR_SUCCESS != lResult)
				{
					return lResult;
				}

				// BitConverter gives the bytes in the machine's byte order, which is the order the
				// Dword type is read back in GetDWORDValue.
				byte[]  rgb_DWORD_Data = BitConverter.GetBytes(dwordData);
				return RegSetValueEx(hkResult, 
					valueName,
					0,  
					Utilities.KeyType.Dword,
					rgb_DWORD_Data,
					(uint)rgb_DWORD_Data.Length);
			}
			finally
			{
				if (UIntPtr.Zero != hkResult)
				{
					RegCloseKey(hkResult);
				} 
			} 
		}

		/// <summary>
		/// Reads a string value into stringResult using two queries: the first gets the byte size,
		/// the second fills a buffer of that size. On any failure stringResult is left unchanged
		/// and the native error code is returned.
		/// </summary>
		public static int GetStringValue(string keyName, string valueName, ref string stringResult)
		{
			UIntPtr hkResult = UIntPtr.Zero;
			try
			{
				// open the requested key.
				int lResult = RegOpenKeyEx(HKCU, keyName, 0, 
					Utilities.KeyAccess.None, ref hkResult);

				if (ERROR_SUCCESS != lResult)
				{
					return lResult;
				}

				// allocate the buffer for the actual data to get into.
				byte[] rgb_String_Data = null;
				// Zero size with a null buffer asks the first query only for type and size.
				uint cbData = 0;

				Utilities.KeyType lpType = Utilities.KeyType.None;
				// determine the type of the value and also the size.
				lResult = RegQueryValueEx(hkResult, 
					valueName, 
					IntPtr.Zero, 
					ref lpType, 
					null, 
					ref cbData);

				if (ERROR_SUCCESS != lResult)
				{
					return lResult;
				}
				// make sure the types are right
				lpType = Utilities.KeyType.None;
				// Buffer sized to the byte count reported by the first query; for "ab" stored with
				// its terminator that is 6 bytes, which decodes to "ab\0" and is trimmed to "ab".
				rgb_String_Data = new byte[cbData]; 
				
				// get the data now that we know what is there.
				lResult = RegQueryValueEx(hkResult, 
					valueName, 
					IntPtr.Zero, 
					ref lpType, 
					rgb_String_Data, 
					ref cbData);

				// Only after this check is stringResult written, so the caller sees the old value
				// on failure.
				if (ERROR_SUCCESS != lResult)
				{
					return lResult;
				}
				// convert data into string, without the terminator that a string value is stored with
				stringResult = Encoding.Unicode.GetString(rgb_String_Data,0,rgb_String_Data.Length).TrimEnd('\0');
				return ERROR_SUCCESS;
			}
			finally
			{
				if (UIntPtr.Zero != hkResult)
				{
					RegCloseKey(hkResult);
				}

			}
		}

		/// <summary>
		/// Reads a four-byte value into dwordResult; the buffer is fixed at the size of a uint
		/// rather than the size the first query reports.
		/// </summary>
		public static int GetDWORDValue(string keyName,string valueName, ref uint dwordResult)
		{
			UIntPtr hkResult = UIntPtr.Zero;
			try
			{
				// open the requested key.
				int lResult = RegOpenKeyEx(HKCU, keyName, 0, 
					Utilities.KeyAccess.None, ref hkResult);

				if (ERROR_SUCCESS != lResult)
				{
					return lResult;
				}

				// allocate the buffer for the actual data to get into.
				byte[] rgb_DWORD_Data = null;

				uint cbData  = 0;
				Utilities.KeyType lpType = Utilities.KeyType.None;

				// determine the type of the value and also the size.
				lResult = RegQueryValueEx(hkResult, 
					valueName, 
					IntPtr.Zero, 
					ref lpType, 
					null, 
					ref cbData);

				// allocate the proper size
				rgb_DWORD_Data = new byte[Marshal.SizeOf(typeof (uint))];
				// cbData is reset to 4 because the first query overwrote it with the stored size.
				cbData = (uint)rgb_DWORD_Data.Length;
				lpType = Utilities.KeyType.None;
				
				// get the data now that we know what is there.
				lResult = RegQueryValueEx(hkResult, 
					valueName, 
					IntPtr.Zero, 
					ref lpType, 
					rgb_DWORD_Data, 
					ref cbData);

				// Only this second query's status decides the result; dwordResult is written only
				// on success.
				if (ERROR_SUCCESS != lResult)
				{
					return lResult;
				}
				// convert data into a DWORD
				dwordResult = BitConverter.ToUInt32(rgb_DWORD_Data, 0);
				return ERROR_SUCCESS;
			}
			finally
			{
				if (UIntPtr.Zero != hkResult)
				{
					RegCloseKey(hkResult);
				}
			}
		}

		/// <summary>
		/// Opens the key and deletes one value from it, returning the open error if the key is
		/// missing or otherwise the delete status.
		/// </summary>
		public static int DeleteValue(string keyName,string valueName)
		{
			UIntPtr hkResult = UIntPtr.Zero;
			try
			{

				int lResult = RegOpenKeyEx(HKCU, keyName, 0, 
					Utilities.KeyAccess.None, ref hkResult);

				if (ERROR_SUCCESS != lResult)
				{
					return lResult;
				}
				return RegDeleteValue(hkResult, valueName);

			}
			finally
			{
				if (UIntPtr.Zero != hkResult)
				{
					RegCloseKey(hkResult);
				}
			}
		}

		/// <summary>
		/// Copies path into unmanaged memory as UTF-16 and passes its address to ShellExecuteEx;
		/// returns true when that call returns nonzero. The buffer is freed after the call.
		/// </summary>
		public static bool LaunchAppPath(string path)
		{
			// convert path string to unicode byte array
			int cb_path = path.Length*2 + 2;
			// Size is two bytes per character plus two for a terminator; "abc" gives 8 bytes.
			IntPtr path_buf = LocalAlloc(64, cb_path);
			// Only cb_path - 2 bytes are copied, 6 for "abc", so the last two bytes are not
			// written by the copy.
			Marshal.Copy(Encoding.Unicode.GetBytes(path), 0, 
				path_buf, cb_path - 2);

			// build our SHELLEXECUTEINFO structure
			SHELLEXECUTEEX sei = new SHELLEXECUTEEX();
			sei.cbSize = 60;
			sei.fMask = 0;
			sei.lpFile = path_buf;

			// do the API call
			bool launched = ShellExecuteEx(sei) != 0;
			// clean up our buffers
			LocalFree(path_buf);

			return launched;
		}
		/// <summary>
		/// Set, Reset and Pulse each map to one EventModify action; a nonzero return becomes true.
		/// </summary>
		public static bool SetEvent(IntPtr hEvent)
		{
			return Convert.ToBoolean(EventModify(hEvent, Utilities.EventAction.EVENT_SET));
		}
		public static bool ResetEvent(IntPtr hEvent)
		{
			return Convert.ToBoolean(EventModify(hEvent, Utilities.EventAction.EVENT_RESET));
		}
		public static bool PulseEvent(IntPtr hEvent)
		{
			return Convert.ToBoolean(EventModify(hEvent, Utilities.EventAction.EVENT_PULSE));
		}
		/// <summary>
		/// Starts ExeName with CmdLine and returns whether it started, without waiting. Passing a
		/// ProcessInfo hands the new handles to the caller, who then owns them.
		/// </summary>
		public static bool CreateProcess(string ExeName,string CmdLine, ProcessInfo pi)
		{
			// When pi is null, a local ProcessInfo is used and its handles are closed here.
			bool local = pi==null;
			if (pi==null) pi = new ProcessInfo();
			// The native call returns nonzero on success; pi is filled only in that case.
			bool started = CreateProcess(ExeName,CmdLine,IntPtr.Zero,IntPtr.Zero,0,0,IntPtr.Zero,IntPtr.Zero,null,pi) != 0;
			if (started && local) { CloseHandle(pi.hProcess); CloseHandle(pi.hThread); }
			return started;
		}

		/// <summary>
		/// Like CreateProcess, but blocks the calling thread until the started process ends;
		/// returns false only when the process could not be started.
		/// </summary>
		public static bool CreateProcessWait(string ExeName,string CmdLine, ProcessInfo pi)
		{
			// -1 is passed as the timeout, so the wait has no time limit.
			int INFINITE = -1;
			bool local = pi==null;
			if (pi==null) pi = new ProcessInfo();
			if (CreateProcess(ExeName,CmdLine,IntPtr.Zero,IntPtr.Zero,0,0,IntPtr.Zero,IntPtr.Zero,null,pi) == 0)
				return false;
			// Wait for the process to finish
			WaitForSingleObject(pi.hProcess,INFINITE);
			if (local) { CloseHandle(pi.hProcess); CloseHandle(pi.hThread); }
			return true;
		}
		/// <summary>
		/// Packs a control code: device type in bits 16 and up, access in bits 14-15, function in
		/// bits 2-13, method in bits 0-1.
		/// </summary>
		public static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access )
		{
			// For softReset: 257 << 16 is 0x01010000, access 0 adds nothing, 15 << 2 is 0x3C,
			// method 0 adds nothing, giving 0x0101003C.
			return  ( (DeviceType << 16) | (Access << 14) | (Function <<2) | Method);
		}
		/// <summary>
		/// Builds the control code from FILE_DEVICE_HAL and function 15 and sends it with no
		/// buffers; the return value is not checked.
		/// </summary>
		public static void softReset() 
		{
			uint dwBytesReturned = 0;
			uint dwCode = CTL_CODE( FILE_DEVICE_HAL,15, METHOD_BUFFERED, FILE_ANY_ACCESS );
			KernelIoControl( dwCode, IntPtr.Zero, 0, 
				IntPtr.Zero, 0, ref dwBytesReturned  );
		}
		/// <summary>
		/// Creates a named, initially owned mutex from the executing assembly's name and reports
		/// true only when the handle was created and the last error says the name already existed.
		/// </summary>
		public static bool IsInstanceRunning() 
		{
			// if giving true for a mutex of NAME specified
			// it means that this app has already been started by this user
			string MyName = Assembly.GetExecutingAssembly().GetName().Name;
			// The handle is not stored or closed, so the mutex stays open for the life of this
			// process and a later instance sees it as existing.
			int MyMutex = Utilities.CreateMutex(IntPtr.Zero,true, MyName);
			if (MyMutex!=0)
			{
				// A creation failure (zero handle) is reported as not running, the same as a fresh
				// mutex.
				if (Marshal.GetLastWin32Error()==ERROR_ALREADY_EXISTS)
				{
					return true;
				} 
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}
		/// <summary>
		/// Gets a control's native window handle by giving it mouse capture, asking which window
		/// holds capture, then releasing it.
		/// </summary>
		public static IntPtr GetHWND(System.Windows.Forms.Control ctl) 
		{
			// By nature of the Capture of the mouse, the control
			// gets the handle to its own window in GetCapture()
			ctl.Capture = true;   
			// Read while capture is set; after the next line releases it, GetCapture would no
			// longer name this control.
			IntPtr ret = GetCapture();
			ctl.Capture = false;
			return ret;
		}
		#endregion
	}

    /// <summary>
    /// Snapshot of one running process, built only by GetProcesses; the public constructor leaves
    /// every field at its default.
    /// </summary>
    public class Process
    {
        private const int TH32CS_SNAPPROCESS = 0x00000002;
        public const int PROCESS_TERMINATE = 1;
        public const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Filled once by the private constructor and exposed read-only.
        /// </summary>
        private string processName;
        private IntPtr processId;
        private int threadCount;
        private int baseAddress;


        //--------------------------------------------------------------------------------
        // Kernel methods.
        //--------------------------------------------------------------------------------
        [DllImport("toolhelp.dll")]
        public static extern IntPtr CreateToolhelp32Snapshot(UInt32 flags,
                                                         UInt32 processid);

        [DllImport("toolhelp.dll")]
        public static extern int CloseToolhelp32Snapshot(IntPtr handle);


        [DllImport("toolhelp.dll")]
        public static extern int Process32First(IntPtr handle,
                                             byte[] pe);

        [DllImport("toolhelp.dll")]
        public static extern int Process32Next(IntPtr handle,
                                            byte[] pe);

        [DllImport("coredll.dll")]
        public static extern IntPtr OpenProcess(int flags, bool fInherit, int PID);

        [DllImport("coredll.dll")]
        public static extern bool GetExitCodeProcess(IntPtr hProcess, out UInt32 exitcode);

        [DllImport("coredll.dll")]
        public static extern bool TerminateProcess(IntPtr hProcess, UInt32 ExitCode);

        [DllImport("coredll.dll")]
        public static extern bool CloseHandle(IntPtr handle);


        //--------------------------------------------------------------------------------
        // Public constructors.
        //--------------------------------------------------------------------------------


        /// <summary>
        /// Creates a new Process.
        /// </summary>
        public Process()
        {
        }


        /// <summary>
        /// Internal constructor.
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="processId"></param>
	    /// <param name="threadCount"></param>
        private Process(IntPtr processId, string processName, int threadCount, int baseAddress)
        {
            this.processId      = processId;
            this.processName    = processName;
            this.threadCount    = threadCount;
            this.baseAddress    = baseAddress;
        }
    
        public override string ToString()
        {
	        return processName;
        }

        /// <summary>
        /// The process base address.
        /// </summary>
	    public int BaseAddress
	    {
		    get { return baseAddress; }
	    }

        /// <summary>
        /// The number of threads running in the process.
        /// </summary>
	    public int ThreadCount
	    {
		    get { return threadCount; }
	    }

        /// <summary>
        /// The process Id for this process.
        /// </summary>
	    public IntPtr ProcessId
	    {
		    get { return processId; }
	    }
    
        /// <summary>
        /// The process name for this process.
        /// </summary>
	    public string ProcessName
	    {
		    get { return processName; }
	    }


        /// <summary>
        /// Kill this process.
        /// </summary>
        public void Kill()
        {
            // processId holds a process id in an IntPtr; it is cast back to int for OpenProcess
            // with terminate access.
            IntPtr hProcess = OpenProcess(PROCESS_TERMINATE, false, (int) processId);

            // A handle of 0 (OpenProcess failed) or -1 is skipped. Any other value is terminated
            // with exit code 0 and then closed.
            if(hProcess != IntPtr.Zero && hProcess != (IntPtr)INVALID_HANDLE_VALUE)
            {
                TerminateProcess(hProcess, 0);
                CloseHandle(hProcess);
            }
        }


        /// <summary>
        /// Return an array of running processes on the device.
        /// </summary>
        public static Process[] GetProcesses()
        {
            System.Collections.ArrayList returnValue = new System.Collections.ArrayList();
            IntPtr hSnapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);

            // Any handle that is zero or negative, including INVALID_HANDLE_VALUE (-1), is treated
            // as failure and throws.
            if( (int)hSnapshot > 0 )
            {
                try
                {
                    PROCESSENTRY32 pr32;
                    PROCESSENTRY32 pe32 = new PROCESSENTRY32();
                    // One buffer, with its size already written at offset 0, is reused for every
                    // entry in the walk.
                    byte[] bPE32 = pe32.ToByteArray();
                    int r = Process32First(hSnapshot, bPE32);

                    // The walk continues while the enumeration call returns 1; any other return
                    // ends it.
                    while(r == 1)
                    {
                        // Decodes a new PROCESSENTRY32 each time, so every Process gets its own
                        // copy of the fields before the buffer is overwritten.
                        pr32 = new PROCESSENTRY32(bPE32);

                        // The unsigned id, thread count and base address are narrowed to int for
                        // the Process fields.
                        Process process = new Process(new IntPtr((int) pr32.PID), pr32.Name, (int) pr32.ThreadCount, (int) pr32.BaseAddress);
                        returnValue.Add(process);

                        r = Process32Next(hSnapshot, bPE32);
                    }
                }
                catch(Exception ex)
                {
                    // The snapshot is closed before rethrowing; the new exception keeps only the
                    // original message, not its type.
                    CloseToolhelp32Snapshot(hSnapshot);
                    throw new Exception("Exception: " + ex.Message);
                }
                
                CloseToolhelp32Snapshot(hSnapshot);

                return (Process[]) returnValue.ToArray(typeof(Process));
            }
            else
            {
                throw new Exception("Unable to get processes!");
            }
        }

        /// <summary>
        /// PROCESSENTRY32 structure.
        /// </summary>
        private class PROCESSENTRY32
        {
            /// <summary>
            /// Byte offsets into the raw entry: ten 4-byte fields and then the name, so
            /// ExeFileOffset is 36.
            /// </summary>
            private const int SizeOffset            = 0;
            private const int UsageOffset           = SizeOffset + 4;
            private const int ProcessIDOffset       = UsageOffset + 4;
            private const int DefaultHeapIDOffset   = ProcessIDOffset + 4;
            private const int ModuleIDOffset        = DefaultHeapIDOffset + 4;
            private const int ThreadsOffset         = ModuleIDOffset + 4;
            private const int ParentProcessIDOffset = ThreadsOffset + 4;
            private const int PriClassBaseOffset    = ParentProcessIDOffset + 4;
            private const int dwFlagsOffset         = PriClassBaseOffset + 4;
            private const int ExeFileOffset         = dwFlagsOffset + 4;
            /// <summary>
            /// The name takes MAX_PATH UTF-16 characters, 520 bytes, so MemoryBaseOffset is 556 and
            /// AccessKeyOffset 560.
            /// </summary>
            private const int MemoryBaseOffset      = ExeFileOffset + MAX_PATH * 2;
            private const int AccessKeyOffset       = MemoryBaseOffset + 4;
            /// <summary>
            /// Total buffer length 564, written at offset 0 so the native enumeration knows the
            /// entry size.
            /// </summary>
            private const int Size                  = AccessKeyOffset + 4;
            private const int MAX_PATH              = 260;

            public UInt32 dwSize;
            public UInt32 cntUsage;
            public UInt32 th32ProcessID;
            public UInt32 th32DefaultHeapID;
            public UInt32 th32ModuleID;
            public UInt32 cntThreads;
            public UInt32 th32ParentProcessID;
            public Int64 pcPriClassBase;
            public UInt32 dwFlags;
            public string szExeFile;
            public UInt32 th32MemoryBase;
            public UInt32 th32AccessKey;

            public PROCESSENTRY32()
            {
            }

            /// <summary>
            /// Reads every field from aData at the fixed offsets; aData must be at least Size bytes
            /// long.
            /// </summary>
            public PROCESSENTRY32(byte[] aData)
            {
                dwSize              = GetUInt(aData, SizeOffset);
                cntUsage            = GetUInt(aData, UsageOffset);
                th32ProcessID       = GetUInt(aData, ProcessIDOffset);
                th32DefaultHeapID   = GetUInt(aData, DefaultHeapIDOffset);
                th32ModuleID        = GetUInt(aData, ModuleIDOffset);
                cntThreads          = GetUInt(aData, ThreadsOffset);
                th32ParentProcessID = GetUInt(aData, ParentProcessIDOffset);
                // Read as four bytes at offset 28 and widened into the Int64 field.
                pcPriClassBase      = GetUInt(aData, PriClassBaseOffset);
                dwFlags             = GetUInt(aData, dwFlagsOffset);
                // Reads all 520 name bytes, so the text includes the terminator and whatever
                // follows it; Name trims that off.
                szExeFile           = GetString(aData, ExeFileOffset, MAX_PATH * 2);
                th32MemoryBase      = GetUInt(aData, MemoryBaseOffset);
                th32AccessKey       = GetUInt(aData, AccessKeyOffset);
            }

            private static UInt32 GetUInt(byte[] aData, int Offset)
            {
                return System.BitConverter.ToUInt32(aData, Offset);
            }

            private static void SetUInt(byte[] aData, int Offset, int Value)
            {
                byte[] bValue = System.BitConverter.GetBytes(Value);
                System.Buffer.BlockCopy(bValue, 0, aData, Offset, bValue.Length);
            }

            private static UInt16 GetUShort(byte[] aData, int Offset)
            {
                return System.BitConverter.ToUInt16(aData, Offset);
            }

            private static void SetUShort(byte[] aData, int Offset, int Value)
            {
                byte[] bValue = System.BitConverter.GetBytes((Int16) Value);
                System.Buffer.BlockCopy(bValue, 0, aData, Offset, bValue.Length);
            }

            /// <summary>
            /// Decodes Length bytes as UTF-16, giving Length / 2 characters.
            /// </summary>
            private static string GetString(byte[] aData, int Offset, int Length)
            {
                return Encoding.Unicode.GetString(aData, Offset, Length);
            }

            private static void SetString(byte[] aData, int Offset, string Value)
            {
                byte[] bValue = System.Text.Encoding.ASCII.GetBytes(Value);
                System.Buffer.BlockCopy(bValue, 0, aData, Offset, bValue.Length);
            }

            /// <summary>
            /// Returns a zeroed buffer of Size bytes whose only set field is the size itself, 564,
            /// at offset 0.
            /// </summary>
            public byte[] ToByteArray()
            {
                byte[] aData = new byte[Size];

                PROCESSENTRY32.SetUInt(aData, SizeOffset, Size);

                return aData;
            }

            public string Name
            {
                // Keeps the text before the first NUL; if the 260 characters hold no NUL, IndexOf
                // gives -1 and Substring throws.
                get{ return szExeFile.Substring(0, szExeFile.IndexOf('\0')); }
            }
            /// <summary>
            /// The 32-bit fields are widened to UInt64 here; GetProcesses narrows them back to int.
            /// </summary>
            public UInt64 PID
            {
                get{ return th32ProcessID; }
            }
        
            public UInt64 BaseAddress
            { 
                get{ return th32MemoryBase; }
            }

            public UInt64 ThreadCount
            { 
                get{ return cntThreads; }
            }
        }

    }
 

	/// <summary>
	/// Struct for the RECT structure in CE.
	/// </summary>
	public struct RECT 
	{ 
		/// <summary>
		/// Edge coordinates of a rectangle in the order the native calls lay them out; SetRect,
		/// GetWindowRect and SystemParametersInfo fill it by reference.
		/// </summary>
		public int Left; 
		public int Top; 
		public int Right; 
		public int Bottom; 
	} 
}
