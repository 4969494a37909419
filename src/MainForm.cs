/*
 * Lists the machine's IPv4 TCP connections with their owning process, state and resolved
 * endpoints, and adds round-trip and bandwidth statistics from the IP Helper API for established
 * connections. A refresh from btnClose_Click or onTimerTicked clears the list and starts
 * btsCollect with argument 1, which runs LoadConnections on the worker thread. It also starts a
 * thread that marshals MeasureBandwidth onto the UI thread. btnInternet_Click starts the worker
 * with argument 2, which leads to StartProbe, then ProbeHost on the UI thread, then MeasureRoute.
 * LoadConnections changes controls only through ControlExtensions.InvokeSafe and shares tsProgress
 * with SkipRow and UpdateProgress. Which rows are shown depends on the checked items under the
 * Connections menu, and NoStateChecked stops auto refresh when none is checked.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading.Tasks;

public partial class MainForm
{

    #region "Structs"


    /// <summary>
    /// Native row layout of six uints, 24 bytes in all, read straight out of the table buffer. That
    /// size is the stride LoadConnections and SkipRow add to rowPtr, so the field order and types
    /// must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCPROW_OWNER_PID
    {
        /// <summary>
        /// Compared in the LoadConnections switch against the TcpState values cast to uint.
        /// </summary>
        public uint dwState;
        /// <summary>
        /// Held in network byte order. 0 stands for any local interface, and ResolveLocalAddress
        /// then shows it as "0".
        /// </summary>
        public uint dwLocalAddr;
        /// <summary>
        /// Only the low two bytes carry the port, high byte first; LoadConnections swaps them back
        /// with a shift.
        /// </summary>
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        /// <summary>
        /// Passed to Process.GetProcessById to get the process name and main module shown in the
        /// first two columns.
        /// </summary>
        public uint dwOwningPid;
    }

    /// <summary>
    /// Only dwNumEntries is read from this struct after PtrToStructure. The rows themselves are
    /// read by pointer arithmetic from the end of the 4-byte count, because the struct declares
    /// room for a single row only.
    /// </summary>
    public struct MIB_TCPTABLE_OWNER_PID
    {
        public uint dwNumEntries;
        MIB_TCPROW_OWNER_PID table;
    }

    /// <summary>
    /// The numbers match dwState values in the table rows; each one has its own case in the
    /// LoadConnections switch.
    /// </summary>
    private enum TcpState : int
    {
        MIB_TCP_STATE_CLOSED = 1,
        MIB_TCP_STATE_LISTEN = 2,
        MIB_TCP_STATE_SYN_SENT = 3,
        MIB_TCP_STATE_SYN_RCVD = 4,
        MIB_TCP_STATE_ESTAB = 5,
        MIB_TCP_STATE_FIN_WAIT1 = 6,
        MIB_TCP_STATE_FIN_WAIT2 = 7,
        MIB_TCP_STATE_CLOSE_WAIT = 8,
        MIB_TCP_STATE_CLOSING = 9,
        MIB_TCP_STATE_LAST_ACK = 10,
        MIB_TCP_STATE_TIME_WAIT = 11,
        MIB_TCP_STATE_DELETE_TCB = 12
    }

    /// <summary>
    /// Every row of the table returned for this class is read with the MIB_TCPROW_OWNER_PID layout,
    /// so the class and the row struct must agree.
    /// </summary>
    private enum TCP_TABLE_CLASS : int
    {
        TCP_TABLE_OWNER_PID_ALL = 5
    }

    /// <summary>
    /// Selects which statistics block the Set and Get estats calls work on: Path fills the four RTT
    /// columns and Bandwidth fills the two throughput columns.
    /// </summary>
    private enum TCP_ESTATS_TYPE : int
    {
        TcpConnectionEstatsPath = 3,
        TcpConnectionEstatsBandwidth = 7
    }


    /// <summary>
    /// Every field is a UInt32, and the size of this struct sets rodSize for the path read. Only
    /// MaxRtt, MinRtt, SmoothedRtt, SumRtt and CountRtt are shown.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TCP_ESTATS_PATH_ROD_v0
    {
        public UInt32 FastRetran;       // Count of fast retransmits
        public UInt32 Timeouts;     // Count of sender retransmit timeouts
        public UInt32 SubsequentTimeouts;     // Count of subsequent sender retransmit timeouts
        public UInt32 CurTimeoutCount;       // Current sender retransmit timeout count
        public UInt32 AbruptTimeouts;       // Count of sender retransmit timeouts that re-send a single segment
        public UInt32 PktsRetrans;      // Cumulative count of segments retransmitted
        public UInt32 BytesRetrans;     // Cumulative count of bytes retransmitted
        public UInt32 DupAcksn;     // Count of duplicate ACKs received
        public UInt32 SacksRcvd;    // Count of SACK blocks received
        public UInt32 SackBlocksRcvd;     // Count of SACK ranges received
        public UInt32 CongSignals;     // Count of congestion signals (window reductions from new loss events)
        public UInt32 PreCongSumCwnd;       // Sum of CongWin (computed by sender) snapshotted on congestion signals
        public UInt32 PreCongSumRtt;      // Sum of RTT samples snapshotted at congestion signals
        public UInt32 PostCongSumRtt;    // Sum of RTT samples snapshotted after congestion signals
        public UInt32 PostCongCountRtt;    // Count of RTT samples snapshotted after congestion signals
        public UInt32 EcnSignals;      // Count of congestion signals due to ECN
        public UInt32 EceRcvd;     // Count of data segments received with CE bit of ECN set
        public UInt32 SendStall;    // Count of sendstalls
        public UInt32 QuenchRcvd;       // Count of ICMP source quench messages received
        public UInt32 RetranThresh;     // Current #dupacks considered necessary to trigger fast-retrans
        public UInt32 SndDupAckEpisodes;    // Count of dup-ack episodes reaching 3 dupacks (or Threshold)
        public UInt32 SumBytesReordered;       // Sum of number of bytes transmitted in all reordered sequence episodes
        public UInt32 NonRecovDa;       // Count of dup-ack episodes not ending in loss recovery
        public UInt32 NonRecovDaEpisodes;       // Count of non-recovery dup-acks
        public UInt32 AckAfterFr;       // Cumulative count of nonrecovery-ACKs per non-recovery dup-ack
        public UInt32 DsackDups;     // Count of segments reported by received D-SACK blocks
        public UInt32 SampleRtt;    // Most recent raw RTT measurement (in ms)
        public UInt32 SmoothedRtt;      // TCP's smoothed RTT measurement (in ms)
        public UInt32 RttVar;       // Estimated mean variation in the RTT
        public UInt32 MaxRtt;      // Maximum RTT sample
        public UInt32 MinRtt;       // Minimum RTT sample
        public UInt32 SumRtt;     // Sum of RTT samples
        public UInt32 CountRtt;     // Count of RTT samples
        public UInt32 CurRto;       // Current retransmit timer value (in ms)
        public UInt32 MaxRto;       // Maximum measured RTO (in ms)
        public UInt32 MinRto;       // Minimum measured RTO (in ms)
        public UInt32 CurMss;       // Current Maximum Segment Size (MSS) value, in bytes
        public UInt32 MaxMss;       // Maximum MSS size (bytes)
        public UInt32 MinMss;       // Minimum MSS size (bytes)
        public UInt32 SpuriousRtoDetections;    // Count of false timeouts detected after retransmit
    }

    /// <summary>
    /// Each peaked flag is a 1-byte BOOLEAN in the native block, so both are marshalled as U1.
    /// </summary>
    public struct TCP_ESTATS_BANDWIDTH_ROD_v0
    {
        /// <summary>
        /// Divided by 1024 with integer division before display; a value of 0 is shown as is.
        /// </summary>
        public UInt64 OutboundBandwidth;
        public UInt64 InboundBandwidth;
        public UInt64 OutboundInstability;
        public UInt64 InboundInstability;
        [MarshalAs(UnmanagedType.U1)]
        public bool OutboundBandwidthPeaked;
        [MarshalAs(UnmanagedType.U1)]
        public bool InboundBandwidthPeaked;
    }

    public struct TcpEndpointCounters
    {
        public uint SegmentsIn;
        public uint SegmentsOut;
        public uint SegmentsRetransmitted;
        public uint SegmentErrors;
    }

    public struct TcpWindowCounters
    {
        public uint WindowIn;
        public uint WindowOut;
        public uint AckIn;
        public uint AckOut;
        public uint WindowErrors;
    }

    public struct TcpDataCounters
    {
        public ulong DataBytesOut;
        public ulong DataBytesIn;
        public ulong DataSegmentsOut;
        public ulong DataSegmentsIn;
        public ulong SoftErrors;
        public ulong SoftErrorReason;
        public uint RetransmitCount;
        public uint RetransmitTimeouts;
        public uint DuplicateAcks;
        public uint SackCount;
        public uint SackBlockCount;
        public ulong ReorderedBytes;
        public uint ReorderEvents;
        public ulong ReorderTotal;
    }

    public struct TcpFlagHolder
    {
        public bool IsEnabled;
    }

    public struct TcpRowHolder
    {
        private int entryCount;
        private MIB_TCPROW_OWNER_PID row;
    }

    /// <summary>
    /// Both bools use default marshalling, so Marshal.SizeOf gives 8 bytes. That value is rwSize
    /// for the bandwidth enable call, and the field order sets their order in the buffer.
    /// </summary>
    public struct TcpEstatsToggles
    {
        public bool EnableCollection;
        public bool EnableRead;
    }

    /// <summary>
    /// Pack = 1 with the bool marshalled as 1 byte (U1) matches the 1-byte buffer passed with it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TcpEstatsWriteFlag
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool EnableWrite;
    }


    #endregion

    /// <summary>
    /// Turns the dotted text of an IPv4 address into the uint in network byte order that
    /// GetRTTAndHopCount expects; MeasureRoute feeds it address.ToString().
    /// </summary>
    [DllImport("Ws2_32.dll", CharSet = CharSet.Ansi)]
    public static extern uint inet_addr(string cp); // return long IP address
    /// <summary>
    /// Returns false on failure. SetLastError lets MeasureRoute read the error code with
    /// Marshal.GetLastWin32Error right after the call.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern bool GetRTTAndHopCount(uint DestIpAddress, out uint HopCount, uint MaxHops, out ulong RTT);

    /// <summary>
    /// Called first with a null buffer to learn the needed size in dwSize, then with a buffer. A
    /// result of 0 means success and 122 means the buffer was too small. bOrder true asks for a
    /// sorted table.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwSize, bool bOrder, int ulAf, TCP_TABLE_CLASS TableClass, int Reserved);

    /// <summary>
    /// The row argument is a pointer to a marshalled MIB_TCPROW_OWNER_PID. LoadConnections passes
    /// only the read-only dynamic (Rod) buffer and leaves the Rw and Ros pointers zero with size 0.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetPerTcpConnectionEStats(IntPtr Row, TCP_ESTATS_TYPE EstatsType, IntPtr Rw, int RwVersion, int RwSize, IntPtr Ros, int RosVersion, int RosSize, IntPtr Rod, int RodVersion, int RodSize);
    /// <summary>
    /// Turns statistics collection on for one connection. The int result is a Win32 error code,
    /// which LoadConnections turns into message text through Win32Exception.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int SetPerTcpConnectionEStats(IntPtr Row, TCP_ESTATS_TYPE TcpEstats, IntPtr RwBuffer, int RwVersion, int RwSize, int Offset);

    /// <summary>
    /// Keeps the text before the first comma of the assembly's full name, so "App, Version=..."
    /// gives "App". LoadConnections compares it with process names to leave this program's own
    /// connections out of the list.
    /// </summary>
    internal string assemblyName = System.Reflection.Assembly.GetExecutingAssembly().FullName.Substring(0, System.Reflection.Assembly.GetExecutingAssembly().FullName.IndexOf(","));
    /// <summary>
    /// Set once in onLoad. MeasureBandwidth adds the group box's growth in height to it to push the
    /// list down.
    /// </summary>
    internal int listViewTop;

    /// <summary>
    /// Created in onLoad and installed as lvResult's ListViewItemSorter; lvResult_ColumnClick
    /// changes its column and order.
    /// </summary>
    internal ColumnSorter columnSorter;

    /// <summary>
    /// InitializeComponent builds every control and wires the handlers in this class, so it must
    /// run before any of them.
    /// </summary>
    public MainForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Static, so it is shared by every form instance. lvResult_MouseMove uses it to ignore mouse
    /// events that report the same point as the last one.
    /// </summary>
    internal static Point lastMousePosition = new System.Drawing.Point();



    /// <summary>
    /// Runs on the btsCollect worker thread. It reads the TCP table into unmanaged memory, then for
    /// each row looks up the process, applies the state filter, resolves host names and, for
    /// established rows, reads estats. Each finished item is added through InvokeSafe. Every row,
    /// listed or skipped, advances rowPtr by one row and steps tsProgress once.
    /// </summary>
    public void LoadConnections()
    {
        // Stays 0 for the sizing call, which writes back the byte count the table needs.
        int size = 0;
        // Only IPv4 connections are listed.
        const int af = (int)System.Net.Sockets.AddressFamily.InterNetwork;

        // Get the size of the data.
        //ALL OF THEM:
        uint lResult = GetExtendedTcpTable(IntPtr.Zero, ref size, true, af, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);

        // Allocate memory to hold the data.
        IntPtr hTable = Marshal.AllocHGlobal(size);

        // Set again for each row inside the try. The code after that try relies on it holding the
        // current row's process, which is always true there, because any lookup failure leaves the
        // iteration early.
        Process p = null;

        try
        {

            // Call the function.
            MIB_TCPTABLE_OWNER_PID tcpTable;
            // Repeats only for the insufficient-buffer case; every other outcome either returns or
            // breaks after the rows are processed.
            while (true)
            {
                lResult = GetExtendedTcpTable(hTable, ref size, true, af, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);

                // 122 is ERROR_INSUFFICIENT_BUFFER: the table grew since its size was read, and size
                // now holds what it needs, so the buffer is allocated again and the call repeated.
                if (lResult == 122)
                {
                    // The failed call has already put the new required size into size, so the old
                    // block is released and one of that size is allocated before the retry.
                    Marshal.FreeHGlobal(hTable);
                    hTable = Marshal.AllocHGlobal(size);
                    continue;
                }

                // Get out in the event of an error.
                if (lResult != 0)
                {
                    // The finally block still frees hTable on this return.
                    return;
                }

                // Stops repainting while many items are added; EndUpdate in the final InvokeSafe
                // block undoes it.
                ControlExtensions.InvokeSafe(lvResult, () => lvResult.BeginUpdate());

                // convert pointer to managed object
                tcpTable = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(hTable, typeof(MIB_TCPTABLE_OWNER_PID));

                // Rows start right after the 4-byte count: with hTable at 0x1000 the first row is
                // at 0x1004 and, with 24-byte rows, the second at 0x101C.
                IntPtr rowPtr = (IntPtr)((long)hTable + Marshal.SizeOf(tcpTable.dwNumEntries));

                // Key of the last established row shown. A row with the same key straight after it
                // is skipped, so only back-to-back duplicates are caught.
                string prevEntry = string.Empty;

                // The maximum is the row count. Since every row steps the bar once, it reaches the
                // maximum on the last row.
                ControlExtensions.InvokeSafe(sts, () => { tsProgress.Maximum = Convert.ToInt32(tcpTable.dwNumEntries); tsProgress.Value = 0; });

                for (int i = 0; i < tcpTable.dwNumEntries; i++)
                {
                    ListViewItem listItem;
                    MIB_TCPROW_OWNER_PID row;
                    IPAddress localAddress = null;
                    IPAddress remoteAddress = null;
                    string localHostName = string.Empty;
                    string remoteHostName = string.Empty;
                    // Reads the row at rowPtr. Each path through the loop must advance rowPtr by
                    // one row before the next iteration, or the same row would be read again.
                    row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));

                    try
                    {
                        // A row whose process cannot be looked up (for example when it has exited,
                        // or PID 0 under Mono) is skipped like the idle process's rows.
                        p = Process.GetProcessById(Convert.ToInt32(row.dwOwningPid));
                        // The comparison ignores case. Rows owned by these processes are not
                        // listed but still step the progress bar.
                        if (p.ProcessName.ToLower() == "idle" || p.ProcessName.ToLower() == assemblyName.ToLower())
                        {
                            // Advanced here because the continue below skips the common advance at
                            // the end of the loop.
                            rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(row));

                            // The whole block runs on the UI thread, including the reverse DNS
                            // lookup in ResolveLocalAddress. The tag gets the remote address or,
                            // failing that, the local host name, and UpdateProgress shows it.
                            ControlExtensions.InvokeSafe(sts, () =>
                            {
                                tsProgress.PerformStep();
                                ResolveLocalAddress(ref row, ref localAddress, ref localHostName);
                                if (row.dwRemoteAddr != 0)
                                {
                                    remoteAddress = new IPAddress(BitConverter.GetBytes(row.dwRemoteAddr));
                                }
                                if (remoteAddress != null && remoteAddress.ToString() != string.Empty)
                                {
                                    tsProgress.Tag = remoteAddress.ToString();
                                }
                                else
                                {
                                    tsProgress.Tag = localHostName;
                                }
                                UpdateProgress(tsProgress);
                            });

                            continue;
                        }
                    }
                    catch
                    {
                        // Any exception from the process lookup or its name drops the row, and
                        // SkipRow keeps the pointer and the progress count in step.
                        SkipRow(ref rowPtr, ref row);

                        continue;
                    }

                    // Sub-items are added in column order: process, application, state, from, to,
                    // then the four RTT values and the two throughput values for established rows.
                    listItem = new ListViewItem();

                    // Resolved on the worker thread with no time limit, unlike the remote name
                    // below.
                    ResolveLocalAddress(ref row, ref localAddress, ref localHostName);

                    if (row.dwRemoteAddr != 0)
                    {
                        // The bytes of the uint in memory order are the address in network order:
                        // the value 0x0100007F on a little-endian machine gives 7F 00 00 01, so
                        // 127.0.0.1.
                        remoteAddress = new IPAddress(BitConverter.GetBytes(row.dwRemoteAddr));

                        // The reverse lookup runs on its own task so the wait below can be
                        // bounded.
                        System.Threading.Tasks.Task remoteLookup = System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                remoteHostName = System.Net.Dns.GetHostEntry(remoteAddress).HostName;
                            }
                            catch
                            {
                                remoteHostName = remoteAddress.ToString();
                            }
                        });

                        try
                        {
                            // Waits at most 250 ms. If the lookup has not finished by then, the
                            // dotted address is used instead of a host name.
                            remoteLookup.Wait(250);

                            if (!remoteLookup.IsCompleted)
                            {
                                remoteHostName = remoteAddress.ToString();
                            }
                        }
                        catch (Exception)
                        {
                            remoteHostName = remoteAddress.ToString();
                        }
                    }
                    else
                    {
                        // dwRemoteAddr is 0 here, so the text is "0", as for listening sockets.
                        remoteHostName = row.dwRemoteAddr.ToString();
                    }

                    byte[] bytes = BitConverter.GetBytes(row.dwLocalPort);
                    // High byte first: a port stored as bytes 0x01 0xBB gives (1 << 8) + 187 =
                    // 443.
                    int localPort = (bytes[0] << 8) + bytes[1];

                    bytes = BitConverter.GetBytes(row.dwRemotePort);
                    int remotePort = (bytes[0] << 8) + bytes[1];
                    Array.Clear(bytes, 0, bytes.Length);

                    listItem.Text = p.ProcessName;

                    // The "system" process gets a fixed label. Every other process shows the
                    // product name of its main module, or the file description when that is empty.
                    if (p.ProcessName.ToLower() != "system")
                    {
                        try
                        {
                            // Any exception, such as being refused access to another process's
                            // modules, gives "-" in the Application column.
                            FileVersionInfo info = FileVersionInfo.GetVersionInfo(p.MainModule.FileName.ToString());
                            if (!string.IsNullOrEmpty(info.ProductName))
                                listItem.SubItems.Add(info.ProductName);
                            else
                                listItem.SubItems.Add(info.FileDescription);
                        }
                        catch
                        {
                            listItem.SubItems.Add("-");
                        }
                    }
                    else
                    {
                        listItem.SubItems.Add("System");
                    }

                    // Each state is shown only when its menu item is checked. Otherwise the row is
                    // skipped through SkipRow, which also advances the pointer and the
                    // progress bar. States outside 1–12 add no state column and are always shown.
                    switch (row.dwState)
                    {
                        // Each case adds the state text only when its menu item is checked, so the
                        // state column is always index 2 for listed rows in states 1 to 12.
                        case (uint)TcpState.MIB_TCP_STATE_CLOSED:
                            if (cmsClosed.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "CLOSED"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        case (uint)TcpState.MIB_TCP_STATE_LISTEN:
                            if (cmsListening.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "LISTENING"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        case (uint)TcpState.MIB_TCP_STATE_SYN_SENT:
                            if (cmsSynSnt.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "SYN_SENT"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        case (uint)TcpState.MIB_TCP_STATE_SYN_RCVD:
                            if (cmsSynRcv.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "SYN_RECEIVED"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        case (uint)TcpState.MIB_TCP_STATE_ESTAB:
                            if (cmsEstabl.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "ESTABLISHED"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        case (uint)TcpState.MIB_TCP_STATE_FIN_WAIT1:
                            if (cmsFWai1.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "FIN_WAIT_1"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        // FIN_WAIT_2 rows follow the FIN_WAIT_1 menu item, because the menu has no
                        // entry of its own for them.
                        case (uint)TcpState.MIB_TCP_STATE_FIN_WAIT2:
                            if (cmsFWai1.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "FIN_WAIT_2"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        case (uint)TcpState.MIB_TCP_STATE_CLOSE_WAIT:
                            if (cmsCWai.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "CLOSE_WAIT"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        case (uint)TcpState.MIB_TCP_STATE_CLOSING:
                            if (cmsClosing.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "CLOSING"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        case (uint)TcpState.MIB_TCP_STATE_LAST_ACK:
                            if (cmsLAck.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "LAST_ACK"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        case (uint)TcpState.MIB_TCP_STATE_TIME_WAIT:
                            if (cmsTWai.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "TIME_WAIT"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                        case (uint)TcpState.MIB_TCP_STATE_DELETE_TCB:
                            if (cmsDeleteTcb.Checked)
                            {
                                listItem.SubItems.Add(string.Format("{0}", "DELETE_TCB"));
                            }
                            else
                            {
                                //GOTO NEXT CONNECTION IN LIST (NO ADD/SHOW):
                                SkipRow(ref rowPtr, ref row);

                                continue;
                            }
                            break;
                    }

                    // From and To columns as "host:port", for example "myhost:49731".
                    listItem.SubItems.Add(string.Format("{0}:{1}", localHostName, localPort));
                    listItem.SubItems.Add(string.Format("{0}:{1}", remoteHostName, remotePort));

                    // Statistics are read only for established connections; rows in other states
                    // get just the first five columns.
                    if (row.dwState == (uint)TcpState.MIB_TCP_STATE_ESTAB)
                    {
                        // The key joins the fields with no separator, for example "host1" + 80 +
                        // "host2" + 443 gives "host180host2443".
                        if (prevEntry == localHostName + localPort + remoteHostName + remotePort)
                        {
                            SkipRow(ref rowPtr, ref row);

                            continue;
                        }

                        prevEntry = localHostName + localPort + remoteHostName + remotePort;

                        // The estats calls take a pointer to the row, so the managed row is copied
                        // into its own unmanaged block, which the finally block below frees.
                        int rowSize = Marshal.SizeOf(row);
                        IntPtr rowBuffer = Marshal.AllocHGlobal(rowSize);
                        Marshal.StructureToPtr(row, rowBuffer, true);

                        // Both start at zero so the finally block can free all three buffers on
                        // every path, including the failure continue that is taken before
                        // rodBuffer is allocated.
                        IntPtr rwBuffer = IntPtr.Zero;
                        IntPtr rodBuffer = IntPtr.Zero;

                        int rwSize = 0;
                        int rodSize = 0;

                        try
                        {
                            ListViewItem.ListViewSubItem subItem;

                            TcpEstatsWriteFlag writeFlag = new TcpEstatsWriteFlag();

                            // A one-byte flag set to true is written with rwSize 1 for the path
                            // statistics enable call.
                            writeFlag.EnableWrite = true;
                            rwSize = 1;
                            rwBuffer = Marshal.AllocHGlobal(rwSize);
                            Marshal.StructureToPtr(writeFlag, rwBuffer, true);

                            int pathSetResult = SetPerTcpConnectionEStats(rowBuffer, TCP_ESTATS_TYPE.TcpConnectionEstatsPath, rwBuffer, 0, rwSize, 0);

                            // Both toggles are set to true before the bandwidth enable call.
                            TcpEstatsToggles toggles = new TcpEstatsToggles();

                            toggles.EnableRead = true;
                            toggles.EnableCollection = true;

                            // The buffer is sized again for the 8-byte toggles struct; the old
                            // 1-byte block is freed first so it is not leaked.
                            rwSize = Marshal.SizeOf(toggles);
                            Marshal.FreeHGlobal(rwBuffer);
                            rwBuffer = Marshal.AllocHGlobal(rwSize);

                            Marshal.StructureToPtr(toggles, rwBuffer, true);

                            int bandwidthSetResult = SetPerTcpConnectionEStats(rowBuffer, TCP_ESTATS_TYPE.TcpConnectionEstatsBandwidth, rwBuffer, 0, rwSize, 0);

                            // Only a failed path enable marks the row as failed; a failed
                            // bandwidth enable only suppresses the throughput columns later.
                            if (pathSetResult != 0)
                            {
                                //MARK AS FAILED:
                                listItem.UseItemStyleForSubItems = false;
                                listItem.ForeColor = Color.Gray;
                                // Win32Exception turns the returned error code into its system
                                // message text for the tooltip.
                                listItem.ToolTipText = String.Format("Reading additional Link details of connection failed{0}Right click for details and retry", new Win32Exception(pathSetResult).Message);

                                // A failed row is still listed, in grey with the tooltip. It is
                                // added and the progress stepped here because the continue skips
                                // the common code at the end of the loop.
                                ControlExtensions.InvokeSafe(sts, () =>
                                {
                                    lvResult.ShowItemToolTips = true;
                                    lvResult.Items.Add(listItem);
                                    tsProgress.PerformStep();
                                    UpdateProgress(tsProgress);
                                });

                                // The continue below still runs the finally block, so the three
                                // buffers are freed on this path too.
                                rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(row));

                                continue;
                            }

                            // One buffer sized for the path struct is also reused for the
                            // bandwidth read. The bandwidth struct is smaller, so it fits, but
                            // that read overwrites the start of the buffer. For this reason path
                            // data must be read before bandwidthResult is used.
                            rodSize = Marshal.SizeOf(typeof(TCP_ESTATS_PATH_ROD_v0));
                            rodBuffer = Marshal.AllocHGlobal(rodSize);

                            // Reads only the read-only dynamic block into rodBuffer; the Rw and
                            // Ros pointers are zero with size 0.
                            uint pathResult = GetPerTcpConnectionEStats(rowBuffer, TCP_ESTATS_TYPE.TcpConnectionEstatsPath, IntPtr.Zero,
                                                                          0, 0, IntPtr.Zero, 0, 0,
                                                                          rodBuffer, 0, rodSize);

                            int bandwidthSize = Marshal.SizeOf(typeof(TCP_ESTATS_BANDWIDTH_ROD_v0));

                            // The same buffer is passed with the smaller bandwidth size, so only
                            // its first bytes are written.
                            uint bandwidthResult = GetPerTcpConnectionEStats(rowBuffer, TCP_ESTATS_TYPE.TcpConnectionEstatsBandwidth, IntPtr.Zero,
                                                                      0, 0, IntPtr.Zero, 0, 0,
                                                                      rodBuffer, 0, bandwidthSize);

                            // When the path read fails, no RTT or throughput columns are added and
                            // the established row keeps just five columns.
                            if (pathResult == 0)
                            {
                                // Path values are read from rodBuffer after the bandwidth call has
                                // written into the same buffer.
                                TCP_ESTATS_PATH_ROD_v0 pathRod = (TCP_ESTATS_PATH_ROD_v0)Marshal.PtrToStructure(rodBuffer,
                                                                    typeof(TCP_ESTATS_PATH_ROD_v0));

                                // Column order is MaxRtt, MinRtt, SmoothedRtt, then SumRtt /
                                // CountRtt, matching the headers Max, Min, Average and Current
                                // RTT.
                                if (pathRod.MaxRtt != 0)//0 value indicates a failure to properly get data
                                {
                                    listItem.SubItems.Add(string.Format("{0}", pathRod.MaxRtt));
                                    listItem.SubItems.Add(string.Format("{0}", pathRod.MinRtt));
                                    // subItem keeps the SmoothedRtt cell so the thresholds below
                                    // can colour only that cell; UseItemStyleForSubItems false
                                    // allows a per-cell colour.
                                    subItem = listItem.SubItems.Add(string.Format("{0}", pathRod.SmoothedRtt));
                                    listItem.UseItemStyleForSubItems = false;

                                    // The bands for SmoothedRtt are 100 to 200 orange, 201 to 499
                                    // orange-red and 500 or more red, so 150 and 200 give orange,
                                    // 250 gives orange-red, 500 gives red, and below 100 keeps the
                                    // default colour. Each band also replaces the tooltip.
                                    if (pathRod.SmoothedRtt >= 100 && pathRod.SmoothedRtt <= 200)
                                    {
                                        subItem.ForeColor = Color.Orange;
                                        // The tooltip takes index 0 (process), 1 (application), 3
                                        // (from) and 4 (to); these are right because established
                                        // rows always carry the state column at index 2.
                                        listItem.ToolTipText = String.Format("RTT Values {0} {1}{2}From: {3}{2}To: {4}{2}Moderate latency (100-200ms)", listItem.SubItems[0].Text, listItem.SubItems[1].Text, Environment.NewLine, listItem.SubItems[3].Text, listItem.SubItems[4].Text);
                                    }

                                    if (pathRod.SmoothedRtt > 200 && pathRod.SmoothedRtt < 500)
                                    {
                                        subItem.ForeColor = Color.OrangeRed;
                                        listItem.ToolTipText = String.Format("RTT Values {0} {1}{2}From: {3}{2}To: {4}{2}High latency (200-500ms)", listItem.SubItems[0].Text, listItem.SubItems[1].Text, Environment.NewLine, listItem.SubItems[3].Text, listItem.SubItems[4].Text);
                                    }

                                    if (pathRod.SmoothedRtt >= 500)
                                    {
                                        subItem.ForeColor = Color.Red;
                                        listItem.ToolTipText = String.Format("RTT Values {0} {1}{2}From: {3}{2}To: {4}{2}Very high latency (500ms or more)", listItem.SubItems[0].Text, listItem.SubItems[1].Text, Environment.NewLine, listItem.SubItems[3].Text, listItem.SubItems[4].Text);
                                    }

                                    // A CountRtt of 0 shows -1 so no division by zero happens.
                                    // Otherwise integer division, for example SumRtt 900 over
                                    // CountRtt 4 gives 225.
                                    if (pathRod.CountRtt != 0)
                                    {
                                        listItem.SubItems.Add(string.Format("{0}", pathRod.SumRtt / pathRod.CountRtt));
                                    }
                                    else
                                    {
                                        listItem.SubItems.Add(string.Format("{0}", -1));
                                    }
                                }
                                else
                                {
                                    // When MaxRtt is 0, Max and Min show 0 and the last RTT column
                                    // also shows 0, but SmoothedRtt is still shown and coloured
                                    // with the same bands.
                                    listItem.SubItems.Add(string.Format("{0}", 0));
                                    listItem.SubItems.Add(string.Format("{0}", 0));
                                    subItem = listItem.SubItems.Add(string.Format("{0}", pathRod.SmoothedRtt));
                                    listItem.UseItemStyleForSubItems = false;

                                    if (pathRod.SmoothedRtt >= 100 && pathRod.SmoothedRtt <= 200)
                                    {
                                        subItem.ForeColor = Color.Orange;
                                        listItem.ToolTipText = String.Format("RTT Values {0} {1}{2}From: {3}{2}To: {4}{2}Moderate latency (100-200ms)", listItem.SubItems[0].Text, listItem.SubItems[1].Text, Environment.NewLine, listItem.SubItems[3].Text, listItem.SubItems[4].Text);
                                    }

                                    if (pathRod.SmoothedRtt > 200 && pathRod.SmoothedRtt < 500)
                                    {
                                        subItem.ForeColor = Color.OrangeRed;
                                        listItem.ToolTipText = String.Format("RTT Values {0} {1}{2}From: {3}{2}To: {4}{2}High latency (200-500ms)", listItem.SubItems[0].Text, listItem.SubItems[1].Text, Environment.NewLine, listItem.SubItems[3].Text, listItem.SubItems[4].Text);
                                    }

                                    if (pathRod.SmoothedRtt >= 500)
                                    {
                                        subItem.ForeColor = Color.Red;
                                        listItem.ToolTipText = String.Format("RTT Values {0} {1}{2}From: {3}{2}To: {4}{2}Very high latency (500ms or more)", listItem.SubItems[0].Text, listItem.SubItems[1].Text, Environment.NewLine, listItem.SubItems[3].Text, listItem.SubItems[4].Text);
                                    }

                                    listItem.SubItems.Add(string.Format("{0}", 0));
                                }

                                // The throughput columns appear only when both the bandwidth
                                // enable and the bandwidth read returned 0; the single & evaluates
                                // both comparisons.
                                if (bandwidthResult == 0 & bandwidthSetResult == 0)
                                {
                                    TCP_ESTATS_BANDWIDTH_ROD_v0 bandwidthRod = (TCP_ESTATS_BANDWIDTH_ROD_v0)Marshal.PtrToStructure(rodBuffer,
                                                                typeof(TCP_ESTATS_BANDWIDTH_ROD_v0));

                                    // When both bandwidth values are 0, neither throughput column
                                    // is added.
                                    if ((bandwidthRod.InboundBandwidth != 0) | (bandwidthRod.OutboundBandwidth != 0))
                                    {
                                        if (bandwidthRod.InboundBandwidth != 0)
                                        {
                                            // Integer division by 1024, for example 3,000,000
                                            // gives 2929. The empty second argument leaves a
                                            // trailing space. This cell is index 9, which the
                                            // peaked tooltip reads.
                                            subItem = listItem.SubItems.Add(string.Format("{0} {1}", bandwidthRod.InboundBandwidth / 1024, string.Empty));
                                            listItem.UseItemStyleForSubItems = false;
                                            if (bandwidthRod.InboundBandwidthPeaked)
                                            {
                                                subItem.ForeColor = Color.Red;
                                                listItem.ToolTipText = String.Format("RTT Values {0} {1}{2}From: {3}{2}To: {4}{2}Link Inbound Bandwidth Peaked at {5}{2}Increase in bandwidth available has likely caused throughput to drop, unthrottle peer to peer/streaming etc to improve speed", listItem.SubItems[0].Text, listItem.SubItems[1].Text, Environment.NewLine, listItem.SubItems[3].Text, listItem.SubItems[4].Text, listItem.SubItems[9].Text);
                                            }
                                        }
                                        else
                                        {
                                            // Reached only when InboundBandwidth is 0, so the cell
                                            // reads "0 ".
                                            listItem.SubItems.Add(string.Format("{0} {1}", bandwidthRod.InboundBandwidth, string.Empty));
                                        }

                                        if (bandwidthRod.OutboundBandwidth != 0)
                                        {
                                            // Same scaling as inbound, for example 1,048,576 gives
                                            // 1024. This cell is index 10, which the outbound
                                            // peaked tooltip reads.
                                            subItem = listItem.SubItems.Add(string.Format("{0} {1}", bandwidthRod.OutboundBandwidth / 1024, string.Empty));
                                            listItem.UseItemStyleForSubItems = false;
                                            if (bandwidthRod.OutboundBandwidthPeaked)
                                            {
                                                subItem.ForeColor = Color.Red;
                                                listItem.ToolTipText = String.Format("RTT Values {0} {1}{2}From: {3}{2}To: {4}{2}{2}Link Outbound Bandwidth Peaked at {5}{2}Outbound throughput is limited, reduce uploads to improve speed", listItem.SubItems[0].Text, listItem.SubItems[1].Text, Environment.NewLine, listItem.SubItems[3].Text, listItem.SubItems[4].Text, listItem.SubItems[10].Text);
                                            }
                                        }
                                        else
                                        {
                                            listItem.SubItems.Add(string.Format("{0} {1}", bandwidthRod.OutboundBandwidth, string.Empty));
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The finally block runs for every established row, including the
                            // failure continue, so the row, rod and rw blocks never outlive the
                            // iteration.
                            Marshal.FreeHGlobal(rowBuffer);
                            Marshal.FreeHGlobal(rodBuffer);
                            Marshal.FreeHGlobal(rwBuffer);
                        }
                    }

                    // Rows that are not established come straight here with only their first five
                    // columns.
                    ControlExtensions.InvokeSafe(lvResult, () => lvResult.Items.Add(listItem));

                    // The common advance by one row for every listed row.
                    rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(row));

                    ControlExtensions.InvokeSafe(sts, () => { tsProgress.PerformStep(); UpdateProgress(tsProgress); });
                }

                // The while loop repeats only while the table outgrows the buffer; break leaves it
                // after the table has been processed.
                break;
            }
        }
        finally
        {
            // Free the allocated memory.
            Marshal.FreeHGlobal(hTable);
        }

        // Ends the BeginUpdate started before the rows and enables both buttons again once the
        // table has been processed.
        ControlExtensions.InvokeSafe(lvResult, () =>
        {
            lvResult.EndUpdate();
            btnClose.Enabled = true;
            btnInternet.Enabled = true;
        });
    }

    /// <summary>
    /// Fills hostName with the reverse-DNS name of the local address, or with its dotted form if
    /// the lookup fails. This lookup is synchronous and has no timeout. An address of 0 (any
    /// interface) gives "0".
    /// </summary>
    private static void ResolveLocalAddress(ref MIB_TCPROW_OWNER_PID row, ref IPAddress address, ref string hostName)
    {
        // IP
        if (row.dwLocalAddr != 0)
        {
            address = new IPAddress(BitConverter.GetBytes(row.dwLocalAddr));
            try
            {
                hostName = Dns.GetHostEntry(address).HostName;
            }
            catch
            {
                hostName = address.ToString();
            }
        }
        else
        {
            hostName = row.dwLocalAddr.ToString();
        }
    }

    /// <summary>
    /// Moves rowPtr forward by one 24-byte row and steps the progress bar on the UI thread. row is
    /// used only for its size, so every skipped row keeps the bar's count equal to dwNumEntries.
    /// </summary>
    private void SkipRow(ref IntPtr rowPtr, ref MIB_TCPROW_OWNER_PID row)
    {
        rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(row));

        ControlExtensions.InvokeSafe(sts, () => { tsProgress.PerformStep(); UpdateProgress(tsProgress); });
    }

    /// <summary>
    /// Must run on the UI thread; the callers in LoadConnections wrap it in InvokeSafe.
    /// </summary>
    private void UpdateProgress(ToolStripProgressBar progressBar)
    {
        // The result is truncated to a whole percent: with Minimum 0, Maximum 120 and Value 37 it
        // is 30.83, shown as 30.
        int progressPercentage = (int)((double)(progressBar.Value - progressBar.Minimum) / (double)(progressBar.Maximum - progressBar.Minimum) * 100);
        // Once a tag has been set, the text names the address being resolved on every later
        // update, until the percentage reaches 100.
        if (progressBar.Tag != null && progressPercentage != 100)
        {
            tslProgress.Text = progressPercentage.ToString() + "% - Resolving ip " + tsProgress.Tag.ToString();
        }
        else
        {
            tslProgress.Text = progressPercentage.ToString() + "% - Reading Connections...";
        }
    }

    /// <summary>
    /// Starts a refresh despite its "Close" text. It first checks the Connections menu for any
    /// checked state, in the same way as NoStateChecked, then clears the list, starts the worker
    /// with job 1, disables both buttons and samples the adapters' bandwidth.
    /// </summary>
    private void btnClose_Click(object sender, EventArgs e)
    {
        bool noneChecked = true;
        // Checks each top-level menu item and its drop-down items, and stops at the first checked
        // one.
        foreach (ToolStripMenuItem item in ms.Items)
        {
            if (item.Checked)
            {
                noneChecked = false;
                break;
            }
            foreach (ToolStripMenuItem sitem in item.DropDownItems)
            {
                if (sitem.Checked)
                {
                    noneChecked = false;
                    break;
                }
            }
            if (!noneChecked)
            {
                break;
            }
        }
        if (noneChecked)
        {
            MessageBox.Show("No states selected!", "None selected", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }
        else if (!btsCollect.IsBusy)
        {
            lvResult.Items.Clear();
            // RunWorkerAsync throws if the worker is already busy, so, as on the timer path, a
            // refresh that is already running is left to finish.
            btsCollect.RunWorkerAsync(1);
            btnClose.Enabled = false;
            btnInternet.Enabled = false;
            // The thread only marshals MeasureBandwidth onto the thread that owns btnInternet, so
            // the sampling itself runs on the UI thread.
            System.Threading.Thread workThread = new System.Threading.Thread(delegate ()
                {
                    ControlExtensions.InvokeSafe(btnInternet, MeasureBandwidth);
                });
            workThread.Start();
        }
    }

    /// <summary>
    /// Starts the host check (the "DNS" button) through the worker with job 2. The buttons stay
    /// disabled until ProbeHost or MeasureRoute enables them again.
    /// </summary>
    private void btnInternet_Click(object sender, EventArgs e)
    {
        btnInternet.Enabled = false;
        btnClose.Enabled = false;
        btsCollect.RunWorkerAsync(2);
    }

    /// <summary>
    /// Called from DoWork on the worker thread; ProbeHost reads and writes controls, so it is
    /// marshalled onto the UI thread.
    /// </summary>
    private void StartProbe()
    {
        ControlExtensions.InvokeSafe(btnInternet, ProbeHost);
    }

    /// <summary>
    /// Asks GetRTTAndHopCount for the hop count and round-trip time to an IPv4 address, with at
    /// most 10 hops. The result or the system error is shown in a message box, and both buttons are
    /// enabled again either way.
    /// </summary>
    private void MeasureRoute(IPAddress address, string target)
    {
        uint hopCount = 0;
        uint maxHops = 10;
        ulong roundTripTime = 0;
        // address must be IPv4, because inet_addr parses only dotted IPv4 text; ProbeHost passes
        // only IPv4 addresses.
        uint destination = inet_addr(address.ToString());

        if (GetRTTAndHopCount(destination, out hopCount, maxHops, out roundTripTime))
        {
            ControlExtensions.InvokeSafe(btnInternet, () =>
            {
                MessageBox.Show(string.Format("Host: {0}\r\nHops: {1}\r\nRound trip time: {2}ms", target, hopCount, roundTripTime), "Route check", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                btnInternet.Enabled = true;
                btnClose.Enabled = true;
            });
        }
        else
        {
            // The last error is read right after the failed call, before any other call could
            // overwrite it.
            Win32Exception error = new Win32Exception(Marshal.GetLastWin32Error());
            MessageBox.Show("Unable to read round trip time and hop count" + Environment.NewLine + error.Message, "Route check failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        // Enables both buttons on every path, including the failure path, which shows its message
        // without enabling them.
        ControlExtensions.InvokeSafe(sts, () =>
        {
            btnInternet.Enabled = true;
            btnClose.Enabled = true;
        });
    }

    /// <summary>
    /// Runs on the UI thread through StartProbe. It resolves the host typed in txtsvrip, pings the
    /// first IPv4 address with a 120 ms timeout and, only if the ping succeeds, runs MeasureRoute.
    /// Every path ends with both buttons enabled.
    /// </summary>
    private void ProbeHost()
    {
        tslProgress.Text = "Checking host...";
        // DoEvents lets the status text repaint before the blocking DNS lookup and ping.
        System.Windows.Forms.Application.DoEvents();

        if (string.IsNullOrEmpty(txtsvrip.Text))
        {
            MessageBox.Show("Please enter a host name or IP address", "Host check", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            btnInternet.Enabled = true;
            btnClose.Enabled = true;
        }
        else
        {
            IPAddress address = null;
            try
            {
                // Takes the first IPv4 address in the order returned. If there is none, address
                // stays null and only the status text and buttons are reset.
                foreach (IPAddress candidate in Dns.GetHostAddresses(txtsvrip.Text))
                {
                    if (candidate.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        address = candidate;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to resolve host: " + ex.Message, "Host check", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                btnInternet.Enabled = true;
                btnClose.Enabled = true;
                return;
            }

            if (address != null)
            {
                // Sends a 32-byte payload with DontFragment set. Send blocks for up to 120 ms, and
                // any status other than Success is shown instead of running the route check.
                Ping ping = new Ping();
                PingOptions options = new PingOptions();
                options.DontFragment = true;
                string data = "abcdefghijklmnopqrstuvwabcdefghi";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                int timeout = 120;
                PingReply reply = ping.Send(address, timeout, buffer, options);
                ping.Dispose();
                if (reply.Status == IPStatus.Success)
                {
                    MeasureRoute(address, txtsvrip.Text);
                }
                else
                {
                    MessageBox.Show("Ping failed: " + reply.Status, "Ping", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }

            tslProgress.Text = "Ready";
            btnInternet.Enabled = true;
            btnClose.Enabled = true;
        }
    }

    /// <summary>
    /// Runs when the box is toggled and also when code sets Checked. When auto refresh is turned
    /// on, one refresh starts at once, then every timer interval; NoStateChecked can turn the box
    /// straight back off.
    /// </summary>
    private void chkAuto_CheckedChanged(object sender, EventArgs e)
    {
        //Switch off auto refresh when no state is selected:
        if (chkAuto.Checked)
        {
            if (NoStateChecked())
            {
                tmrRefresh.Enabled = false;
                chkAuto.Checked = false;
            }
        }
        // When NoStateChecked turned chkAuto off above, this handler re-enters itself; sender.Checked
        // is then false, so the timer stays off.
        tmrRefresh.Enabled = (sender as CheckBox).Checked;
        if (tmrRefresh.Enabled)
        {
            // The immediate refresh goes through the same checks as the button, so it can show its
            // own "No states selected" message.
            btnClose_Click(sender, e);
        }
    }

    /// <summary>
    /// Installs the sorter, fits the progress bar to the list width, records the list's starting
    /// top and starts the first bandwidth sample.
    /// </summary>
    private void onLoad(object sender, EventArgs e)
    {
        //Declare custom comparer:
        columnSorter = new ColumnSorter();
        lvResult.ListViewItemSorter = columnSorter;

        // Same formula as the Resize handler: a 1575-pixel list and a 43-pixel label give a
        // 1512-pixel bar.
        tsProgress.Width = lvResult.Width - tslProgress.Width - 20;

        // Must be recorded before MeasureBandwidth runs, because MeasureBandwidth moves the list
        // relative to this value.
        listViewTop = lvResult.Top;

        //Measure the bandwidth of this machine:
        System.Threading.Thread workThread = new System.Threading.Thread(delegate ()
        {
            ControlExtensions.InvokeSafe(btnInternet, MeasureBandwidth);
        });
        workThread.Start();

        System.Windows.Forms.Application.DoEvents();
    }

    /// <summary>
    /// Clicking the sorted column flips its order; clicking another column sorts it ascending. For
    /// example, clicking column 3 twice sorts it ascending, then descending.
    /// </summary>
    private void lvResult_ColumnClick(object sender, ColumnClickEventArgs e)
    {
        ListView listView = (ListView)sender;
        if (e.Column == columnSorter.GetSortColumn())
        {
            if (columnSorter.GetSortOrder() == SortOrder.Ascending)
            {
                columnSorter.SetSortOrder(SortOrder.Descending);
            }
            else
            {
                columnSorter.SetSortOrder(SortOrder.Ascending);
            }
        }
        else
        {
            columnSorter.SetSortColumn(e.Column);
            columnSorter.SetSortOrder(SortOrder.Ascending);
        }
        listView.Sort();
    }

    /// <summary>
    /// Shows an item's tooltip at the pointer for 2000 ms when it has text and clears the list's
    /// tooltip otherwise. Events that report the same point as the last one are ignored, so a still
    /// pointer does not show the tooltip again.
    /// </summary>
    private void lvResult_MouseMove(object sender, MouseEventArgs e)
    {
        if (lastMousePosition != e.Location)
        {
            ListViewItem item = lvResult.GetItemAt(e.X, e.Y);
            if (item != null)
            {
                if (!string.IsNullOrEmpty(item.ToolTipText))
                {
                    ttIT.Show(item.ToolTipText, lvResult, e.X, e.Y, 2000);
                }
                else
                {
                    ttIT.SetToolTip(lvResult, string.Empty);
                }
            }
        }
        lastMousePosition = e.Location;
    }

    /// <summary>
    /// For each adapter that is up, not loopback and has sent and received bytes, reads its IPv4
    /// byte counters twice one second apart, then adds a line with its link speed and the download
    /// and upload rates from the second sample. Afterwards the list is moved down by however much
    /// the auto-sized group box has grown.
    /// </summary>
    private void MeasureBandwidth()
    {
        lbBandwidth.Text = "Total Bandwidth\n";
        // DoEvents repaints the placeholder text before the sampling, which includes one-second
        // sleeps on the calling thread.
        System.Windows.Forms.Application.DoEvents();

        int startHeight = gbBandwidth.Height;

        NetworkInterface[] networks = NetworkInterface.GetAllNetworkInterfaces();

        foreach (NetworkInterface network in networks)
        {
            int uploadKbps = 0;

            int downloadKbps = 0;

            long lastBytesSent = 0;

            long lastBytesReceived = 0;
            if (network.OperationalStatus == OperationalStatus.Up)
            {
                bool skipAdapter = false;
                if (network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    int samples = 2;

                    // The first pass measures from 0, so only the second pass, taken after the
                    // sleep, gives a one-second rate.
                    for (int count = 0; count < samples; count++)
                    {
                        IPv4InterfaceStatistics stats = network.GetIPv4Statistics();

                        // A zero counter on any pass marks the adapter as skipped. The single |
                        // evaluates both comparisons.
                        if ((stats.BytesReceived == 0) | (stats.BytesSent == 0))
                        {
                            skipAdapter = true;
                        }
                        else
                        {
                            // The byte difference is divided by 1024 before multiplying by 8:
                            // 128,000 bytes in a second gives 125, then 1000 Kbps.
                            uploadKbps = (int)((stats.BytesSent - lastBytesSent) / 1024) * 8;
                            downloadKbps = (int)((stats.BytesReceived - lastBytesReceived) / 1024) * 8;

                            lastBytesSent = stats.BytesSent;
                            lastBytesReceived = stats.BytesReceived;

                            if (count < samples - 1)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    }

                    if (!skipAdapter)
                    {
                        // The placeholder is removed only before the first adapter line; if no
                        // adapter qualifies, it stays.
                        if (lbBandwidth.Text == "Total Bandwidth\n")
                        {
                            lbBandwidth.Text = string.Empty;
                        }
                        // Speed is in bits per second, so 1,000,000,000 shows as 1000Mb.
                        lbBandwidth.Text += string.Format("{0} - {1}Mb{2}Download:{3}Kbps    Upload:{4}Kbps\n", network.Name, network.Speed / 1000000, Environment.NewLine, downloadKbps, uploadKbps);
                    }
                }
            }
        }

        // If the group box grew from 58 to 96 pixels high and listViewTop is 87, the list moves to
        // 125.
        lvResult.Top = listViewTop + gbBandwidth.Height - startHeight;
    }

    /// <summary>
    /// Fires every 10 seconds while auto refresh is on. If no state is checked it stops the timer.
    /// Otherwise it starts the same refresh as btnClose_Click, and skips the tick while a refresh
    /// is still running.
    /// </summary>
    private void onTimerTicked(object sender, EventArgs e)
    {
        if (NoStateChecked())
        {
            tmrRefresh.Enabled = false;
            // Unchecking chkAuto runs chkAuto_CheckedChanged, which reads Checked as false and
            // leaves the timer off.
            ControlExtensions.InvokeSafe(chkAuto, () => chkAuto.Checked = tmrRefresh.Enabled);
        }
        else if (!btsCollect.IsBusy)
        {
            lvResult.Items.Clear();
            btsCollect.RunWorkerAsync(1);
            btnClose.Enabled = false;
            btnInternet.Enabled = false;
            System.Threading.Thread workThread = new System.Threading.Thread(delegate ()
            {
                ControlExtensions.InvokeSafe(btnInternet, MeasureBandwidth);
            });
            workThread.Start();
        }
    }

    /// <summary>
    /// Called only for its warning message when the pointer enters the checkbox; the returned value
    /// is not used.
    /// </summary>
    private void chkAuto_MouseEnter(object sender, EventArgs e)
    {
        NoStateChecked();
    }


    /// <summary>
    /// Returns true when no state is checked, and shows a message box in that case. Only the first
    /// menu level and its drop-down items are inspected.
    /// </summary>
    private bool NoStateChecked()
    {
        // Walks the same menu items, in the same way, as the check in btnClose_Click.
        bool noneChecked = true;
        foreach (ToolStripMenuItem item in ms.Items)
        {
            if (item.Checked)
            {
                noneChecked = false;
                break;
            }
            foreach (ToolStripMenuItem sitem in item.DropDownItems)
            {
                if (sitem.Checked)
                {
                    noneChecked = false;
                    break;
                }
            }
            if (!noneChecked)
            {
                break;
            }
        }
        if (noneChecked)
        {
            MessageBox.Show("No states selected!", "None selected", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }

        return noneChecked;
    }
}
