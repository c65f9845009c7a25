/*
 * Reads a heading from a sensor driver opened as device "SEN0:" through coredll calls. The Angle
 * getter opens and initializes the device on first use if needed, then sends DIO_READ and copies
 * the 10 returned bytes into five shorts. It returns the fourth short as the angle, or -1 on any
 * failure. Start, Stop and Reset wrap initCompass and shutdownCompass, which share devHandle as
 * the open marker, while ready holds the last init result.
 */
using System;
using System.Runtime.InteropServices;

namespace CompassHTC {
  public class HTCCompass : ICompass {
    private const int DIO_INIT = 0x03000001;
    private const int DIO_QUIT = 0x03000002;
    private const int DIO_READ = 0x03000003;
    
    private const long INVALID_HANDLE_VALUE = -1;

    [DllImport("coredll.dll", EntryPoint = "LocalAlloc", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr LocalAlloc(int uFlags, int uBytes);

    [DllImport("coredll.dll", EntryPoint = "LocalFree", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr LocalFree(IntPtr hMem);

    [DllImport("coredll.dll", EntryPoint = "RegisterService", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int RegisterService(string lpszType, int dwIndex, string lpszLib, int dwInfo);

    [DllImport("coredll.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("coredll.dll", EntryPoint = "DeviceIoControl", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int DeviceIoControl([In] IntPtr hDevice, [In] int dwIoControlCode, [In] IntPtr lpInputBuffer, [In] int nInBufferSize, [Out] IntPtr lpOutBuffer, [In] int nOutBufferSize, out int lpBytesReturned, [In] IntPtr lpOverlapped);

    [DllImport("coredll.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int CloseHandle(IntPtr hObject);

    private IntPtr devHandle;
    private int srvHandle;
    private bool ready;
    /// <summary>
    /// Holds the last successful read as five 16-bit values, which ToString labels X, Y, Z, A and
    /// S; it stays all zero until the first read succeeds.
    /// </summary>
    public short[] buffer = new short[5];

    public double Angle {
      get {
        if(!ready) {
          ready = initCompass();
        }
        // Lazy init means reading Angle works without calling Start first.
        if(!ready || !updateData()) return -1;

        return buffer[3];
      }
    }

    public bool IsValid {
      get {
        // Reflects only the last init outcome; a failed read in Angle does not clear it.
        return ready;
      }
    }

    public void Start() {
      ready = initCompass();
    }

    public void Stop() {
      shutdownCompass();
      ready = false;
    }

    public void Reset() {
      Stop();
      Start();
    }

    public bool initCompass() {
      // A nonzero handle means the device is open and DIO_INIT succeeded, since init failures
      // reset it to zero, so repeated calls skip reinitializing.
      if (devHandle != IntPtr.Zero) {        
        return true;
      }

      devHandle = CreateFile("SEN0:", 0, 0, IntPtr.Zero, 3, 0x00000080, IntPtr.Zero);

      // Both -1 and 0 count as an open failure.
      if ((devHandle.ToInt32() == INVALID_HANDLE_VALUE) || (devHandle.ToInt32() == 0)){
        devHandle = IntPtr.Zero;

        // If the device can't be opened, registers the service from the DLL and retries the open
        // once; a zero result means registration failed.
        srvHandle = RegisterService("SEN", 0, "HTCSensorService.dll", 1);

        if (srvHandle == 0) return false;

        devHandle = CreateFile("SEN0:", 0, 0, IntPtr.Zero, 3, 0x00000080, IntPtr.Zero);

        if ((devHandle.ToInt32() == INVALID_HANDLE_VALUE) || (devHandle.ToInt32() == 0)) {
          devHandle = IntPtr.Zero;
          return false;
        }
      }

      // HTC Device Extensions

      int bytesReturned = 0;

      // The driver must get DIO_INIT before DIO_READ returns data; a failure here keeps ready
      // false and closes the handle, so the next Start opens the sensor again.
      if (DeviceIoControl(devHandle, DIO_INIT, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero) == 0) {
        CloseHandle(devHandle);
        devHandle = IntPtr.Zero;
        return false;
      }

      return true;
    }

    public bool shutdownCompass() {
      if (devHandle != IntPtr.Zero) {
        // HTC Device Extensions
        int bytesReturned = 0;

        // On DIO_QUIT failure the handle stays set, so Stop still clears ready but the next
        // initCompass returns true at once and reuses it.
        if (DeviceIoControl(devHandle, DIO_QUIT, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero) == 0) return false;
        CloseHandle(devHandle);
        devHandle = IntPtr.Zero;
      }

      return true;
    }

    public override string ToString() {
      return
        "X: " + buffer[0].ToString() +
        "\r\nY: " + buffer[1].ToString() +
        "\r\nZ: " + buffer[2].ToString() +
        "\r\nA: " + buffer[3].ToString() +
        "\r\nS: " + buffer[4].ToString() + "\r\n";
    }

    public bool updateData() {
      // Ten bytes match the five shorts of buffer; BlockCopy later maps bytes 6–7 onto buffer[3]
      // in platform byte order.
      byte[] outBuffer = new byte[10];

      if (devHandle == IntPtr.Zero) return false;
      
      IntPtr pOutBuf = LocalAlloc(0x0040, outBuffer.Length);
      Marshal.Copy(outBuffer, 0, pOutBuf, outBuffer.Length);

      int bytesReturned = 0;
      int result = DeviceIoControl(devHandle, DIO_READ, IntPtr.Zero, 0, pOutBuf, outBuffer.Length, out bytesReturned, IntPtr.Zero);

      Marshal.Copy(pOutBuf, outBuffer, 0, outBuffer.Length);

      // Freed before the result check so a failed read does not leak the block.
      if (pOutBuf != IntPtr.Zero) LocalFree(pOutBuf);

      // On failure buffer keeps its previous values.
      if (result == 0) return false;

      System.Buffer.BlockCopy(outBuffer, 0, this.buffer, 0, outBuffer.Length);

      return true;
    }
  }
}
