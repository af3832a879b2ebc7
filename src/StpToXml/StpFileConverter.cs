/*
 * Converts compressed .Stp recordings into XML or JSON files, streams them over TCP, or builds a
 * census table of the files found under a directory. Main calls InitVariables and then
 * LoadArguments, which fill the static option fields that every later step reads. Census mode runs
 * PerformCensus, which calls GetFileInfo and then AddToTable for each file, writes the table out,
 * and exits. The other modes build a list of input/output pairs and start one ProcessingThread per
 * pair. Each thread inflates the file block by block from a moving byte offset and hands each
 * large block to a Waveform for output. When a start or end time is given, FindTimeSegments first
 * maps those times to segment indexes while holding a lock, because it writes shared statics.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System.Threading;
using System.Data;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;

//
// This program converts BedMaster .Stp files to Xml (.xml) format
//

namespace StpToXml
{
    /// <summary>
    /// Holds all its state in static fields. LoadArguments sets them on the main thread before any
    /// worker starts, and after that the worker threads only read them, except for the time-search
    /// results, which are guarded by TimeSearchLock.
    /// </summary>
    class StpFileConverter
    {
        const string ErrorDateFormat = "MMM-yyyy";
        /// <summary>
        /// Main compares ThreadCnt with this cap before it starts each thread, and the test is
        /// strictly greater-than. So when 20 threads are running, one more still starts and the
        /// count reaches 21 before the launch loop stops.
        /// </summary>
        const int MaxThreadCount = 20;

        /// <summary>
        /// Created only in the census branch of LoadArguments. PerformCensus and AddToTable use it
        /// without a null check, so they must only run in census mode.
        /// </summary>
        static DataTable censusTable;
        /// <summary>
        /// Scratch row that AddToTable reuses; after each call it holds only the most recently
        /// added row.
        /// </summary>
        static DataRow censusRow;
                
        /// <summary>
        /// Set by -v. ProcessingThread then logs every segment's offset and length, and the offsets
        /// where decompression fails.
        /// </summary>
        static bool Verbose;
        /// <summary>
        /// First segment index to emit. Blocks below it are still inflated and counted, but they
        /// are not written.
        /// </summary>
        static int StartSegment;
        /// <summary>
        /// Last segment index to emit; -1 means no upper bound. ProcessingThread copies this value
        /// and StartSegment into locals for each file.
        /// </summary>
        static int EndSegment;
        static bool ExcludePars;
        static bool ExcludeWaves;
        static bool IsUnity;
        static bool ScaleWave;
        static bool FamilySet;
        static bool BlankName;
        static bool ShowAlarms;
        /// <summary>
        /// Byte offset at which ProcessingThread starts inflating instead of offset 0. Segment
        /// numbering still starts at 0 from that point.
        /// </summary>
        static long StartByte;
        /// <summary>
        /// StartSegmentEnabled and StartByteEnabled make -s and -byte exclusive, and the first one
        /// on the command line wins. Each option is accepted only if the other's flag is still
        /// false, but its value is consumed either way.
        /// </summary>
        static bool StartSegmentEnabled;
        static bool StartByteEnabled;
        static bool IsCarescape;
        static bool Show32WaveData;
        static bool IsJSON;
        /// <summary>
        /// Set together with IPAddr by -net. Output then goes as one message per block over a TCP
        /// connection instead of to a file.
        /// </summary>
        static bool IsSocket;
        static bool IsCensus;
        static string CensusPath;
        static string DirectoryPath;
        static bool NoSubDir;
        static IPEndPoint IPAddr;
        static bool PollDatabase;
        /// <summary>
        /// True when -stime or -etime was given. ProcessingThread then gets its segment range from
        /// FindTimeSegments rather than from -s and -e.
        /// </summary>
        static bool UsingTimeSearch;
        static bool IsPiicIX;

        /// <summary>
        /// Path of the single input file, or the mode flag itself ("-census" or "-dir") while
        /// LoadArguments decides the mode.
        /// </summary>
        static string InputStpFile;
        /// <summary>
        /// In single-file mode this is the output file path. In -dir mode it holds the output
        /// directory instead.
        /// </summary>
        static string OutputFile;
        static string CensusOutputFile;
        /// <summary>
        /// Requested bounds in seconds since the Unix epoch, produced by GetUTCTime; -1 means no
        /// bound was given.
        /// </summary>
        static int StartTime;
        static int EndTime;

        static bool StartTimeFound;
        static bool EndTimeFound;
        /// <summary>
        /// Results of FindTimeSegments, shared by every worker thread. ProcessingThread resets
        /// them, runs the search and copies them, all inside TimeSearchLock, so that another thread
        /// cannot overwrite them in between.
        /// </summary>
        static int StartTimeSegment;
        static int EndTimeSegment;

        /// <summary>
        /// Number of running worker threads. Main increments it after each start, ProcessingThread
        /// decrements it in its finally block, and Main keeps looping until it falls back to zero.
        /// </summary>
        static int ThreadCnt;
        static readonly object TimeSearchLock = new object();

        /// <summary>
        /// Resets every option to its default. It has to run before LoadArguments, which only
        /// changes the fields for options that are present. With no -u, -p or -pix, a file is
        /// therefore read as Unity.
        /// </summary>
        static void InitVariables()
        {
            Verbose = false;
            StartSegment = 0;
            EndSegment = -1;
            ExcludePars = false;
            ExcludeWaves = false;
            IsUnity = true; // Assume that it is a Unity file.    
            ScaleWave = false;
            FamilySet = false;
            BlankName = false;
            ShowAlarms = true;
            StartByte = 0;
            StartSegmentEnabled = false;
            StartByteEnabled = false;
            IsCarescape = false;
            Show32WaveData = false;
            IsJSON = false;
            IsSocket = false;
            IsCensus = false;
            CensusPath = string.Empty;
            DirectoryPath = string.Empty;
            NoSubDir = false;
            IPAddr = null;
            PollDatabase = false;
            UsingTimeSearch = false;
            IsPiicIX = false;

            InputStpFile = string.Empty;
            OutputFile = string.Empty;
            CensusOutputFile = string.Empty;

            // The -1 sentinel means "not requested". FindTimeSegments and the tail of
            // LoadArguments test for exactly this value.
            StartTime = -1;
            EndTime = -1;
            StartTimeFound = false;
            EndTimeFound = false;
            StartTimeSegment = 0;
            EndTimeSegment = -1;

            ThreadCnt = 0;
        }

        /// <summary>
        /// The first argument chooses the mode: "-census", "-dir", or otherwise an input file name.
        /// Each mode then scans the rest with its own switch. Census options are matched without
        /// lowering case and unknown ones are ignored, while the other two modes lowercase each
        /// option and reject unknown ones through Usage. Every error path ends in Usage or Exit,
        /// which terminate the process.
        /// </summary>
        static void LoadArguments(string[] args)
        {
            // Usage exits the process, so args[0] below is only read when at least one argument
            // exists.
            if (args.Length < 1) Usage();
            try
            {
                InputStpFile = args[0];

                if (InputStpFile == "-census")
                {
                    // If the directory argument is missing, this throws. The outer catch at the
                    // end then prints the exception and shows usage.
                    CensusPath = args[1];

                    try
                    {
                        // The columns are added in this order, and PerformCensus writes the
                        // spreadsheet columns in the same order.
                        censusTable = new DataTable();
                        censusTable.Columns.Add("FileName");
                        censusTable.Columns.Add("PatientName");
                        censusTable.Columns.Add("PatientID");
                        censusTable.Columns.Add("StartDate");
                        censusTable.Columns.Add("FileLastModified");
                        censusTable.Columns.Add("Unit");
                        censusTable.Columns.Add("Bed");

                        IsCensus = true;
                        // Census options start at index 2, because index 0 is the flag and index 1
                        // is the root directory.
                        for (int i = 2; i < args.Length; i++)
                        {
                            switch (args[i])
                            {
                                case "-u":
                                    // FamilySet makes the family flags exclusive: a second -u, -p
                                    // or -pix prints a message and exits.
                                    if (FamilySet)
                                    {
                                        System.Console.WriteLine("Family type (-u or -p) may only be set once.");
                                        Exit();
                                    }
                                    IsUnity = true;
                                    FamilySet = true;
                                    break;
                                case "-p":
                                    if (FamilySet)
                                    {
                                        System.Console.WriteLine("Family type (-u or -p) may only be set once.");
                                        Exit();
                                    }
                                    IsUnity = false;
                                    FamilySet = true;
                                    break;
                                // The pair IsUnity false with IsPiicIX true selects this family.
                                // Plain -p leaves both false, so Waveform can tell the two apart.
                                case "-pix":
                                    if (FamilySet)
                                    {
                                        System.Console.WriteLine("Family type (-u, -p, or -pix) may only be set once.");
                                        Exit();
                                    }
                                    IsUnity = false;
                                    FamilySet = true;
                                    IsPiicIX = true;
                                    break;
                                case "-xsubdir":
                                    NoSubDir = true;
                                    break;
                                case "-o":
                                    try
                                    {
                                        // When -o is the last argument there is no name to read,
                                        // and Usage exits before args[i + 1] would be indexed out
                                        // of range.
                                        if (i + 1 == args.Length)
                                        {
                                            System.Console.WriteLine("Output Filename not provided!");
                                            Usage();
                                        }

                                        CensusOutputFile = args[i + 1];

                                        string OutfileExt = Path.GetExtension(CensusOutputFile);
                                        // A name with no extension gets .xlsx, so "census" becomes
                                        // "census.xlsx" and the Excel path is taken later.
                                        if (OutfileExt == string.Empty | OutfileExt == "") CensusOutputFile += ".xlsx";

                                        // Creating and then deleting the file checks, before any
                                        // scanning starts, that the path can be written; if a file
                                        // already exists there, it is replaced and then removed.
                                        FileStream fstest = File.Create(CensusOutputFile);
                                        fstest.Close();
                                        File.Delete(CensusOutputFile);
                                        i++;
                                    }
                                    catch (Exception z)
                                    {
                                        System.Console.WriteLine("Output Filename: {0} cannot be created! ({1})", CensusOutputFile, z.Message);
                                        Exit();
                                    }
                                    break;
                                case "-cs":
                                    IsCarescape = true;
                                    break;
                                case "-polldb":
                                    PollDatabase = true;
                                    break;
                                // Unrecognised census options are skipped silently, unlike in the
                                // other two modes.
                                default:
                                    break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Usage();
                    }
                    // Returning here skips the extension fix-up at the end of this method; the
                    // census output extension was already settled above.
                    return;
                }
                else if (InputStpFile == "-dir")
                {
                    DirectoryPath = args[1];

                    if (!Directory.Exists(DirectoryPath))
                    {
                        System.Console.WriteLine(string.Format("Input directory location {0} does not exist!", DirectoryPath));
                        Exit();
                    }

                    for (int i = 2; i < args.Length; i++)
                    {
                        // Only option tokens are lowercased. The value that follows an option is
                        // read through args[i + 1] and then skipped with i++, so it keeps its
                        // case.
                        args[i] = args[i].ToLower();
                        switch (args[i])
                        {
                            case "-v":
                                Verbose = true;
                                break;
                            case "-s":
                                // -byte is not accepted in -dir mode, so here -s is always
                                // honoured. The flag check only matters in the single-file branch.
                                if (!StartByteEnabled)
                                {
                                    // A missing or non-numeric value throws here, and the outer
                                    // catch turns that into the usage text.
                                    StartSegment = Convert.ToInt32(args[i + 1]);
                                    StartSegmentEnabled = true;
                                }
                                i++;
                                break;
                            case "-e":
                                EndSegment = Convert.ToInt32(args[i + 1]);
                                i++;
                                break;
                            case "-cs":
                                IsCarescape = true;
                                break;
                            case "-xp":
                                ExcludePars = true;
                                break;
                            case "-xw":
                                ExcludeWaves = true;
                                break;
                            case "-xalrm":
                                ShowAlarms = false;
                                break;
                            case "-d":
                                ScaleWave = true;
                                break;
                            case "-blnk":
                                BlankName = true;
                                break;
                            // In -dir mode, -o names an existing directory. Main builds each
                            // output file name inside it from the input file's name.
                            case "-o":
                                try
                                {
                                    if (i + 1 == args.Length)
                                    {
                                        System.Console.WriteLine("Output Path not provided!");
                                        Usage();
                                    }

                                    OutputFile = args[i + 1];

                                    if (!Directory.Exists(OutputFile))
                                    {
                                        System.Console.WriteLine("Output Path does not exist!");
                                        Usage();
                                    }

                                    // The directory check above has already passed, but the
                                    // attribute test is still applied before the path is accepted.
                                    FileAttributes attr = File.GetAttributes(OutputFile);
                                    if ((attr & FileAttributes.Directory) != FileAttributes.Directory)
                                    {
                                        System.Console.WriteLine("Output Path is not a directory!");
                                        Usage();
                                    }
                                    i++;
                                }
                                catch (Exception z)
                                {
                                    System.Console.WriteLine("Output Filename: {0} cannot be created! ({1})", OutputFile, z.Message);
                                    Exit();
                                }
                                break;
                            case "-u":
                                if (FamilySet)
                                {
                                    System.Console.WriteLine("Family type (-u, -p, or -pix) may only be set once.");
                                    Exit();
                                }
                                IsUnity = true;
                                FamilySet = true;
                                break;
                            case "-p":
                                if (FamilySet)
                                {
                                    System.Console.WriteLine("Family type (-u, -p, or -pix) may only be set once.");
                                    Exit();
                                }
                                IsUnity = false;
                                FamilySet = true;
                                break;
                            case "-pix":
                                if (FamilySet)
                                {
                                    System.Console.WriteLine("Family type (-u, -p, or -pix) may only be set once.");
                                    Exit();
                                }
                                IsUnity = false;
                                IsPiicIX = true;
                                FamilySet = true;
                                break;
                            case "-32":
                                Show32WaveData = true;
                                break;
                            case "-json":
                                IsJSON = true;
                                break;
                            case "-net":
                                // -net needs an address and a port. If only one value follows,
                                // this check shows usage; if none follows, args[i + 1] throws and
                                // the outer catch shows usage.
                                if (i + 2 == args.Length)
                                {
                                    System.Console.WriteLine("Not enough Parameters provided for -net option!");
                                    Usage();
                                }
                                IsSocket = true;
                                // IPAddress.Parse accepts only a literal IPv4 or IPv6 address, not
                                // a host name.
                                IPAddress ipaddr = IPAddress.Parse(args[i + 1]);
                                int port = Convert.ToInt32(args[i + 2]);
                                IPAddr = new IPEndPoint(ipaddr, port);
                                i += 2;
                                break;
                            case "-polldb":
                                PollDatabase = true;
                                break;
                            case "-stime":
                                try
                                {
                                    // The time is parsed with the current culture, read as local
                                    // time, and stored as Unix seconds by GetUTCTime.
                                    DateTime dt = DateTime.Parse(args[i + 1]);
                                    StartTime = GetUTCTime(dt);
                                    UsingTimeSearch = true;
                                    i++;
                                }
                                catch (Exception)
                                {
                                    System.Console.WriteLine("Unable to parse Start Time.");
                                    Usage();
                                }
                                break;
                            case "-etime":
                                try
                                {
                                    DateTime dt = DateTime.Parse(args[i + 1]);
                                    EndTime = GetUTCTime(dt);
                                    UsingTimeSearch = true;
                                    i++;
                                }
                                catch (Exception)
                                {
                                    System.Console.WriteLine("Unable to parse End Time.");
                                    Usage();
                                }
                                break;
                            // Any unrecognised option prints usage and exits.
                            default:
                                Usage();
                                break;
                        } // switch
                    } // for each arg
                }
                else
                {
                    // An input with no extension gets .Stp appended, so "bed01" is looked up as
                    // "bed01.Stp".
                    string filext = Path.GetExtension(InputStpFile);
                    if (filext == string.Empty | filext == "") InputStpFile += ".Stp";

                    if (!File.Exists(InputStpFile))
                    {
                        System.Console.WriteLine("Input Filename: {0} does not exist!", InputStpFile);
                        Exit();
                    }
                    string stpext = Path.GetExtension(InputStpFile);
                    // The default output swaps the input's extension text for .xml, so "a.Stp"
                    // gives "a.xml".
                    OutputFile = InputStpFile.Replace(stpext, ".xml");

                    // Single-file options start at index 1, because index 0 is the input file.
                    for (int i = 1; i < args.Length; i++)
                    {
                        args[i] = args[i].ToLower();
                        switch (args[i])
                        {
                            case "-v":
                                Verbose = true;
                                break;
                            case "-s":
                                if (!StartByteEnabled)
                                {
                                    StartSegment = Convert.ToInt32(args[i + 1]);
                                    StartSegmentEnabled = true;
                                }
                                i++;
                                break;
                            case "-e":
                                EndSegment = Convert.ToInt32(args[i + 1]);
                                i++;
                                break;
                            case "-o":
                                try
                                {
                                    if (i + 1 == args.Length)
                                    {
                                        System.Console.WriteLine("Output Filename not provided!");
                                        Usage();
                                    }

                                    OutputFile = args[i + 1];

                                    string OutfileExt = Path.GetExtension(OutputFile);
                                    // A bare -o name gets .xml here. The final extension can still
                                    // change after the switch, for -json or .txt.
                                    if (OutfileExt == string.Empty | OutfileExt == "") OutputFile += ".xml";

                                    // Creating and deleting the file checks that the path can be
                                    // written before any conversion work starts.
                                    FileStream fstest = File.Create(OutputFile);
                                    fstest.Close();
                                    File.Delete(OutputFile);
                                    i++;
                                }
                                catch (Exception z)
                                {
                                    System.Console.WriteLine("Output Filename: {0} cannot be created! ({1})", OutputFile, z.Message);
                                    Exit();
                                }
                                break;
                            case "-cs":
                                IsCarescape = true;
                                break;
                            case "-xp":
                                ExcludePars = true;
                                break;
                            case "-xw":
                                ExcludeWaves = true;
                                break;
                            case "-xalrm":
                                ShowAlarms = false;
                                break;
                            case "-d":
                                ScaleWave = true;
                                break;
                            case "-blnk":
                                BlankName = true;
                                break;
                            // Only the single-file mode accepts -byte. It is ignored if -s came
                            // first, but its value is still consumed by i++.
                            case "-byte":
                                if (!StartSegmentEnabled)
                                {
                                    StartByteEnabled = true;
                                    StartByte = Convert.ToInt64(args[i + 1]);
                                }
                                i++;
                                break;
                            case "-u":
                                if (FamilySet)
                                {
                                    System.Console.WriteLine("Family type (-u, -p, or -pix) may only be set once.");
                                    Exit();
                                }
                                IsUnity = true;
                                FamilySet = true;
                                break;
                            case "-p":
                                if (FamilySet)
                                {
                                    System.Console.WriteLine("Family type (-u, -p, or -pix) may only be set once.");
                                    Exit();
                                }
                                IsUnity = false;
                                FamilySet = true;
                                break;
                            case "-pix":
                                if (FamilySet)
                                {
                                    System.Console.WriteLine("Family type (-u, -p, or -pix) may only be set once.");
                                    Exit();
                                }
                                IsUnity = false;
                                IsPiicIX = true;
                                FamilySet = true;
                                break;
                            case "-32":
                                Show32WaveData = true;
                                break;
                            case "-json":
                                IsJSON = true;
                                break;
                            case "-net":
                                if (i + 2 == args.Length)
                                {
                                    System.Console.WriteLine("Not enough Parameters provided for -net option!");
                                    Usage();
                                }
                                IsSocket = true;
                                IPAddress ipaddr = IPAddress.Parse(args[i + 1]);
                                int port = Convert.ToInt32(args[i + 2]);
                                IPAddr = new IPEndPoint(ipaddr, port);
                                i += 2;
                                break;
                            case "-polldb":
                                PollDatabase = true;
                                break;
                            case "-stime":
                                try
                                {
                                    DateTime dt = DateTime.Parse(args[i + 1]);
                                    StartTime = GetUTCTime(dt);
                                    UsingTimeSearch = true;
                                    i++;
                                }
                                catch (Exception)
                                {
                                    System.Console.WriteLine("Unable to parse Start Time.");
                                    Usage();
                                }
                                break;
                            case "-etime":
                                try
                                {
                                    DateTime dt = DateTime.Parse(args[i + 1]);
                                    EndTime = GetUTCTime(dt);
                                    UsingTimeSearch = true;
                                    i++;
                                }
                                catch (Exception)
                                {
                                    System.Console.WriteLine("Unable to parse End Time.");
                                    Usage();
                                }
                                break;
                            default:
                                Usage();
                                break;
                        } // switch
                    } // for each arg
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Usage();
            }

            // With no bound requested, the matching Found flag starts out true.
            if (StartTime == -1) StartTimeFound = true;
            if (EndTime == -1) EndTimeFound = true;

            // This runs only in single-file mode, because census returned early and -dir leaves
            // DirectoryPath set. JSON forces .json, and any extension other than .txt becomes
            // .xml. For example "-o out.dat" gives "out.xml", "-o out.txt" stays as it is, and
            // "-json -o out.txt" gives "out.json".
            if (DirectoryPath == string.Empty)
            {
                string output_ext = Path.GetExtension(OutputFile);
                if (IsJSON) OutputFile = OutputFile.Replace(output_ext, ".json");
                else if (output_ext.ToLower() != ".txt") OutputFile = OutputFile.Replace(output_ext, ".xml");
            }
        }

        /// <summary>
        /// Walks the file's compressed blocks from offset 0 and asks Waveform.TimeSearch for each
        /// block's time in Unix seconds. It records the index of the block that contains each
        /// requested time, meaning the last block that starts at or before it. On success it
        /// rewinds fs to 0 so the caller can read from the start. A start time beyond the file's
        /// contents ends the process. ProcessingThread calls it inside TimeSearchLock because it
        /// writes StartTimeSegment and EndTimeSegment.
        /// </summary>
        static void FindTimeSegments(FileStream fs)
        {
            // Find both of the time segments desired.
            bool bFoundStartSegment = false;
            bool bFoundEndSegment = false;
            bool bDone = false;            

            // This Waveform is used only to read block times; ProcessingThread builds its own
            // instance for output.
            Waveform wave = new Waveform(IsUnity, IsPiicIX, ExcludePars, ExcludeWaves, ScaleWave, BlankName, ShowAlarms, IsCarescape, Show32WaveData, IsJSON, IsSocket, InputStpFile, PollDatabase);

            byte[] inBuffer;
            // Files under 8,000,000 bytes are read whole. Larger files are read in 4,000,000-byte
            // windows, and each window starts at the current block's offset.
            if (fs.Length < 8 * 1000 * 1000) inBuffer = new byte[fs.Length];
            else inBuffer = new byte[4 * 1000 * 1000];

            long offset = 0;
            int idx = 0;

            Inflater inflater = new Inflater();
            // Sized at forty times the input buffer; one Inflate call writes no more than this
            // many bytes.
            byte[] outbuf = new byte[inBuffer.Length * 40];            

            if (StartTime == -1) bFoundStartSegment = true;
            else Console.WriteLine("Input Start Time: " + ParDateTime(StartTime));
            if (EndTime == -1) bFoundEndSegment = true;
            else Console.WriteLine("Input End Time: " + ParDateTime(EndTime));

            Console.WriteLine("Calculating TimeSpan...");

            while (bDone == false)
            {
                int count = fs.Read(inBuffer, 0, inBuffer.Length);

                // A read of zero bytes means end of file. If a start time was requested and never
                // reached, the process exits. Otherwise the end index keeps whatever value it had,
                // which is -1 (no upper bound) unless it was set earlier, and the stream is
                // rewound.
                if (count == 0)
                {
                    if (!bDone)
                    {
                        if (!bFoundStartSegment && StartTime != -1)
                        {
                            Console.WriteLine("Start Time is outside file's contents range!");
                            Exit();
                        }
                        bFoundEndSegment = true;
                        bFoundStartSegment = true;
                        bDone = true;
                        offset = 0;
                        fs.Seek(offset, SeekOrigin.Begin);
                        return;
                    }
                    else break;
                }
                
                try
                {
                    // Each block is inflated from the start of the buffer. Afterwards TotalIn
                    // gives the number of compressed bytes the block used, and that is how offset
                    // moves to the next block.
                    inflater.Reset();
                    inflater.SetInput(inBuffer);
                    inflater.Inflate(outbuf);
                }
                catch (Exception)
                {
                    // When inflation fails at this offset, the scan moves forward one byte and
                    // tries again, until it finds a position that inflates. idx does not change
                    // during this search.
                    Console.WriteLine("Error Decompressing at offset {0}. File size = {1}", offset, fs.Length);
                    offset++;
                    fs.Seek(offset, SeekOrigin.Begin);
                    continue;
                }

                // Only blocks whose inflated size is over 64 bytes are treated as segments and
                // searched for a time.
                if (inflater.TotalOut > 64) // ignore small blocks
                {
                    // Copies exactly TotalOut bytes, so the caller never sees leftover bytes from
                    // earlier, larger blocks in outbuf.
                    byte[] b = new byte[inflater.TotalOut];
                    for (int i = 0; i < inflater.TotalOut; i++)
                        b[i] = outbuf[i];

                    wave.InitWaveChannels(idx, offset);
                    int tm;
                    // Say the blocks start at times 100, 200 and 300. StartTime 250 passes idx 0
                    // and 1, then sees 300 > 250 at idx 2 and records 1. StartTime 200 matches
                    // exactly at idx 1 and records 1. StartTime 50 already sees 100 > 50 at idx 0
                    // and records 0.
                    if (StartTime != -1 && !bFoundStartSegment)
                    {
                        tm = wave.TimeSearch(b);
                        if (idx == 0)
                        {
                            Console.WriteLine("Start Time of file: " + ParDateTime(tm));
                        }
                        // A time of 0 means no time was read from this block. The block is stepped
                        // over without comparing, but it still counts toward idx.
                        if (tm == 0) {
                            idx++;
                            offset += inflater.TotalIn;
                            fs.Seek(offset, SeekOrigin.Begin);
                            continue;
                        }
                        if (tm > StartTime)
                        {
                            if (idx == 0)
                            {
                                Console.WriteLine("StartTimeSegment = " + idx);
                                StartTimeSegment = idx;
                                bFoundStartSegment = true;
                            }
                            else
                            {
                                bFoundStartSegment = true;
                                Console.WriteLine("StartTimeSegment = " + (idx - 1));
                                StartTimeSegment = idx - 1;
                            }
                        }
                        else if (tm == StartTime)
                        {
                            bFoundStartSegment = true;
                            Console.WriteLine("StartTimeSegment = " + idx);
                            StartTimeSegment = idx;
                        }
                    }

                    // The end search starts only once the start is known, and it can run on the
                    // same block that settled the start. With the times above, EndTime 250 records
                    // 1 at idx 2. An EndTime earlier than the first block records 0 and prints a
                    // warning.
                    if (EndTime != -1 && !bFoundEndSegment && bFoundStartSegment)
                    {
                        tm = wave.TimeSearch(b);
                        if (tm > EndTime)
                        {
                            if (idx == 0)
                            {
                                bFoundEndSegment = true;
                                Console.WriteLine("EndTimeSegment = " + idx + ". Input End Time is before start of file!");
                                EndTimeSegment = idx;
                            }
                            else
                            {
                                bFoundEndSegment = true;
                                Console.WriteLine("EndTimeSegment = " + (idx - 1));
                                EndTimeSegment = idx - 1;
                            }
                        }
                        else if (tm == EndTime)
                        {
                            bFoundEndSegment = true;
                            Console.WriteLine("EndTimeSegment = " + idx);
                            EndTimeSegment = idx;
                        }
                    }

                    // Moves on to the next block until both bounds are known, then rewinds the
                    // stream to 0 and returns.
                    if (!bFoundStartSegment || !bFoundEndSegment)
                    {
                        idx++;
                        offset += inflater.TotalIn;
                        fs.Seek(offset, SeekOrigin.Begin);
                    }
                    else
                    {
                        // Reset the variables to correct Segment and Byte values
                        idx = 0;
                        offset = 0;
                        bDone = true;

                        fs.Seek(offset, SeekOrigin.Begin);
                        return;
                    }
                }
            }            
        }

        /// <summary>
        /// Main runs in a single-threaded apartment, which COM automation such as the Excel interop
        /// in PerformCensus expects. It parses the options and then either runs the census or
        /// launches the file workers and waits for them.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            InitVariables();

            LoadArguments(args);

            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyName objAssemblyName = assembly.GetName();
            System.Console.WriteLine("StpToolkit Version {0}.{1}", objAssemblyName.Version.Major, objAssemblyName.Version.Minor);
            System.Console.WriteLine("");

            // The census runs on this thread and Exit ends the process, so everything below runs
            // only in file and directory modes.
            if (IsCensus)
            {
                PerformCensus(CensusPath, IsUnity, IsCarescape, NoSubDir, CensusOutputFile, PollDatabase, IsPiicIX);                
                Exit();
            }

            List<Tuple<string, string>> fileList = new List<Tuple<string, string>>();
            if (DirectoryPath != string.Empty)
            {
                // The search is not recursive: only .Stp files directly inside the directory are
                // converted.
                string[] Files = Directory.GetFiles(DirectoryPath, "*.Stp");

                for (int i = 0; i < Files.Length; i++)
                {
                    // Without -o, the first file's folder becomes the output directory. Because
                    // OutputFile is no longer empty after the first file, every later file uses
                    // that same folder too.
                    if (OutputFile == string.Empty)
                    {
                        OutputFile = Path.GetDirectoryName(Files[i]);
                    }

                    // For example, input "D\a.Stp" with -json and no -o becomes "D\a.json";
                    // without -json it becomes "D\a.xml".
                    string outputFile = Path.Combine(OutputFile, Path.GetFileName(Files[i]));
                    if (IsJSON)
                    {
                        outputFile = Path.ChangeExtension(outputFile, ".json");
                    }
                    else
                    {
                        outputFile = Path.ChangeExtension(outputFile, ".xml");
                    }
                    fileList.Add(new Tuple<string, string>(Files[i], outputFile));
                } // for each file
            }
            else
            {
                fileList.Add(new Tuple<string, string>(InputStpFile, OutputFile));
            }

            int processingDiplay = 0;
            // Each pass starts as many pending files as the cap allows and removes them from the
            // list. It then redraws a progress line and sleeps one second. The loop ends once the
            // list is empty and every worker has decremented ThreadCnt.
            do
            {
                if (ThreadCnt <= MaxThreadCount)
                {
                    for (int i = 0; i < fileList.Count; i++)
                    {
                        if (ThreadCnt > MaxThreadCount) break;
                        Tuple<string, string> tup = fileList[i];
                        // tup is a new local on each pass, so each thread's delegate captures its
                        // own input/output pair.
                        Thread newThread = new Thread(delegate () { ProcessingThread(tup.Item1, tup.Item2); });
                        newThread.Start();
                        // Interlocked keeps this increment consistent with the decrements that run
                        // in the workers' finally blocks.
                        Interlocked.Increment(ref ThreadCnt);
                        // After RemoveAt, the next item moves down into index i, and i-- makes the
                        // loop look at that index again.
                        fileList.RemoveAt(i);
                        i--;
                    }
                }

                // The dot count cycles through one, two and three on successive seconds, and each
                // version overwrites the previous line.
                if (processingDiplay == 0)
                {
                    processingDiplay++;
                    ClearCurrentConsoleLine();
                    System.Console.WriteLine("\rProcessing.");
                }
                else if (processingDiplay == 1)
                {
                    processingDiplay++;
                    ClearCurrentConsoleLine();
                    System.Console.WriteLine("\rProcessing..");
                }
                else
                {
                    processingDiplay = 0;
                    ClearCurrentConsoleLine();
                    System.Console.WriteLine("\rProcessing...");
                }

                Thread.Sleep(1000);
            }
            while (ThreadCnt > 0 || fileList.Count > 0);
        }

        /// <summary>
        /// Moves the cursor up to the line the last WriteLine produced, blanks it with one
        /// window-width of spaces, and puts the cursor back at its start. The next progress text
        /// therefore replaces the old one instead of scrolling.
        /// </summary>
        public static void ClearCurrentConsoleLine()
        {
            Console.SetCursorPosition(0, Console.CursorTop - 1);
            int currentLine = Console.CursorTop;
            Console.SetCursorPosition(0, Console.CursorTop);
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, currentLine);
        }

        /// <summary>
        /// Converts one file. It settles the segment range, writes or buffers the header, and
        /// inflates block after block from a moving byte offset. Segments inside the range are fed
        /// to a Waveform, and their XML or JSON is written to the file or sent over the socket.
        /// Last come the footer and a summary line. Any exception is printed, and the finally block
        /// always decrements ThreadCnt so that Main's wait loop can finish.
        /// </summary>
        static void ProcessingThread(string inputStpFile, string outputFile)
        {
            string fileName = Path.GetFileName(inputStpFile);

            try
            {
                Waveform wave = new Waveform(IsUnity, IsPiicIX, ExcludePars, ExcludeWaves, ScaleWave, BlankName, ShowAlarms, IsCarescape, Show32WaveData, IsJSON, IsSocket, inputStpFile, PollDatabase);
                // Usage exits the whole process, not just this thread, so a reversed -s/-e range
                // stops every file.
                if (!UsingTimeSearch && StartSegmentEnabled && EndSegment != -1 && EndSegment < StartSegment)
                {
                    System.Console.WriteLine("EndSegment is less than StartSegment!");
                    Usage();
                }

                // open input file

                FileStream fs = new FileStream(inputStpFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                
                // each file's own range: the -dir threads share the statics
                long startSegment = StartSegment, endSegment = EndSegment;
                // With -stime or -etime, the range comes from the time search instead of -s and
                // -e. Both bounds are reset to their defaults inside the lock before each file's
                // search.
                if (UsingTimeSearch)
                {
                    lock (TimeSearchLock)
                    {
                        StartTimeSegment = 0;
                        EndTimeSegment = -1;
                        FindTimeSegments(fs);
                        startSegment = StartTimeSegment;
                        endSegment = EndTimeSegment;
                    }
                }

                // The header is built once and reused: it is written once in file mode and rebuilt
                // into every message in socket mode.
                string header = wave.XmlHeader(fs.Name);
                StringBuilder sb = new StringBuilder();

                byte[] inBuffer;
                if (fs.Length < 8 * 1000 * 1000) inBuffer = new byte[fs.Length];
                else inBuffer = new byte[4 * 1000 * 1000];

                long offset = 0;
                long idx = 0;

                // The -byte option starts inflating at that offset. idx still starts at 0, so
                // segment numbers count from there, not from the start of the file.
                if (StartByteEnabled)
                {
                    offset = StartByte;
                }

                // Initialize Socket
                Socket S = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Only -net connects the socket. If the first connection fails, the file is closed
                // and the thread returns, and the finally block still decrements the count.
                if (IsSocket)
                {
                    try
                    {
                        S.Connect(IPAddr);
                    }
                    catch (Exception e)
                    {
                        ConsoleLog(inputStpFile, "Could not initialize socket connection.");
                        ConsoleLog(inputStpFile, e.Message);
                        fs.Close();
                        return;
                    }
                }

                StreamWriter streamWriter = null;
                // File mode creates or overwrites the output file at outputFile.
                if (!IsSocket)
                {
                    streamWriter = new StreamWriter(outputFile, false);
                    if (!IsJSON)
                    {
                        streamWriter.WriteLine(header);
                    }
                    else
                    {
                        // The JSON header is made by closing the XML header with its root end tag,
                        // so that it forms a complete document, removing the declaration, and
                        // converting it with Newtonsoft. The final nine characters of that text
                        // are then cut and the opening of a Segment array is appended. The literal
                        // written after the loop closes that array and the enclosing objects.
                        string jsonStart = header;
                        jsonStart += "</BedMasterEx>";
                        jsonStart = jsonStart.Replace("<?xml version=\"1.0\"?>", "");

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(jsonStart);
                        string jsonText = Newtonsoft.Json.JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented);

                        jsonText = jsonText.Substring(0, jsonText.Length - 9);
                        jsonText += "},\r\n    \"Segment\": [\r\n";

                        streamWriter.Write(jsonText);
                    }
                }
                else
                {
                    // Socket mode collects header, segment and footer in sb, and sends them as one
                    // message per pass of the loop.
                    sb.Append(header);
                }

                // Makes sure the "Error Decompressing" message is logged only once for each run of
                // consecutive failures; a successful large block resets it.
                bool bDecompressError = false;
                Inflater inflater = new Inflater();
                byte[] outbuf = new byte[inBuffer.Length * 40];

                DateTime startTime = DateTime.Now;

                // Starts from offset 0, or from the -byte offset.
                fs.Seek(offset, SeekOrigin.Begin);
                while (true)
                {
                    // Before each read in socket mode, a dropped connection is reopened. If
                    // reconnecting fails, the loop waits one second and tries again, until a
                    // connection succeeds.
                    if (IsSocket)
                    {
                        try
                        {
                            if (!S.Connected)
                            {
                                S.Close();
                                Thread.Sleep(1000);
                                S = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                                S.Connect(IPAddr);
                            }
                        }
                        catch (Exception e)
                        {
                            ConsoleLog(inputStpFile, "Could not initialize socket connection.");
                            ConsoleLog(inputStpFile, e.Message);
                            Thread.Sleep(1000);
                            continue;
                        }
                    }

                    int count = fs.Read(inBuffer, 0, inBuffer.Length);

                    if (count == 0)
                    {
                        break;
                    }

                    // Each block is inflated from the start of the buffer, and TotalIn then says
                    // how many compressed bytes it used, as in FindTimeSegments.
                    try
                    {
                        inflater.Reset();
                        inflater.SetInput(inBuffer);
                        inflater.Inflate(outbuf);
                    }
                    catch (Exception)
                    {
                        if (!bDecompressError && Verbose) ConsoleLog(inputStpFile, string.Format("Error Decompressing at offset {0}. File size = {1}", offset, fs.Length));
                        bDecompressError = true;
                        if (Verbose) {
                            ConsoleLog(inputStpFile, offset.ToString());
                        }
                        // On failure, the offset moves forward one byte and the next pass tries to
                        // inflate from there.
                        offset++;
                        fs.Seek(offset, SeekOrigin.Begin);
                        continue;
                    }

                    // Only blocks that inflate to more than 64 bytes count as segments and advance
                    // idx. Smaller ones are stepped over by their TotalIn.
                    if (inflater.TotalOut > 64) // ignore small blocks
                    {
                        bDecompressError = false;
                        byte[] b = new byte[inflater.TotalOut];
                        for (int i = 0; i < inflater.TotalOut; i++)
                            b[i] = outbuf[i];

                        // Segments below startSegment are inflated and counted but not output, so
                        // idx stays a true segment number.
                        if (!(idx < startSegment))
                        {
                            // InitWaveChannels, Add and ToXml all receive the same segment index
                            // and byte offset, which tag the segment's output.
                            wave.InitWaveChannels(idx, offset);
                            wave.Add(b, (int)inflater.TotalOut);
                            if (!IsSocket)
                            {
                                if (!IsJSON)
                                {
                                    streamWriter.WriteLine(wave.ToXml(idx, offset));
                                    streamWriter.Flush();
                                }
                                else
                                {
                                    // Every written segment except the first one (index
                                    // startSegment) is preceded by a comma, so the JSON array
                                    // stays valid.
                                    if (idx != startSegment) streamWriter.Write(",\r\n");

                                    string data = wave.ToXml(idx, offset);

                                    XmlDocument doc = new XmlDocument();
                                    doc.LoadXml(data);
                                    // The third argument, omitRootObject set to true, leaves out
                                    // the root element's name, so each segment becomes a bare
                                    // object inside the Segment array.
                                    string jsonText = Newtonsoft.Json.JsonConvert.SerializeXmlNode(doc.DocumentElement, Newtonsoft.Json.Formatting.Indented, true);

                                    streamWriter.Write(jsonText);
                                }
                            }
                            else
                            {
                                sb.Append(wave.ToXml(idx, offset));
                            }

                        }
                        idx++;
                    }

                    if (Verbose)
                    {
                        // idx has already been incremented, so idx - 1 is the segment just
                        // handled.
                        if (inflater.TotalOut > 64) ConsoleLog(inputStpFile, string.Format("Processing Segment {0}, offset = {1}, len = {2}", idx - 1, offset, inflater.TotalIn));
                    }
                    // Advances past the compressed bytes this block used, whether or not the block
                    // was large enough to count as a segment.
                    offset += inflater.TotalIn;

                    // In socket mode every pass sends a complete document: header, then any
                    // segment text, then footer. A pass whose block was skipped or out of range
                    // therefore sends only the header and footer.
                    if (IsSocket)
                    {
                        sb.Append(wave.XmlFooter());

                        if (IsJSON)
                        {
                            sb = sb.Replace("<?xml version=\"1.0\"?>", "");
                        }

                        // The collected text is used as a composite format string, and its
                        // placeholder is filled with offset - 1, or with offset when offset equals
                        // the input buffer length.
                        if (inBuffer.Length != offset) sb = new StringBuilder(string.Format(sb.ToString(), offset - 1));
                        else sb = new StringBuilder(string.Format(sb.ToString(), offset));

                        if (IsJSON)
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(sb.ToString());

                            string json = Newtonsoft.Json.JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented);
                            Byte[] data = Encoding.UTF8.GetBytes(json);

                            // Makes up to two send attempts. After a failed send, it reconnects if
                            // the socket reports it is disconnected, and then tries once more. If
                            // both attempts fail, the message is dropped and the loop moves on.
                            for (int i = 0; i < 2; i++)
                            {
                                try
                                {
                                    S.Send(data);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    ConsoleLog(inputStpFile, e.ToString());
                                }

                                try
                                {
                                    if (!S.Connected)
                                    {
                                        S.Close();
                                        Thread.Sleep(1000);
                                        S = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                                        S.Connect(IPAddr);
                                    }
                                }
                                catch (Exception e)
                                {
                                    ConsoleLog(inputStpFile, "Could not initialize socket connection.");
                                    ConsoleLog(inputStpFile, e.Message);
                                    Thread.Sleep(1000);
                                }
                            }
                        }
                        else
                        {
                            Byte[] data = Encoding.UTF8.GetBytes(sb.ToString());

                            for (int i = 0; i < 2; i++)
                            {
                                try
                                {
                                    S.Send(data);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    ConsoleLog(inputStpFile, e.ToString());
                                }

                                try
                                {
                                    if (!S.Connected)
                                    {
                                        S.Close();
                                        Thread.Sleep(1000);
                                        S = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                                        S.Connect(IPAddr);
                                    }
                                }
                                catch (Exception e)
                                {
                                    ConsoleLog(inputStpFile, "Could not initialize socket connection.");
                                    ConsoleLog(inputStpFile, e.Message);
                                    Thread.Sleep(1000);
                                }
                            }
                        }
                        // Resets the buffer to the header so that the next block starts a new
                        // message.
                        sb.Clear();
                        sb.Append(header);
                    }

                    // Read took a whole window beyond the block, so the stream is moved back to
                    // the start of the next block.
                    fs.Seek(offset, SeekOrigin.Begin);
                    // The test runs after idx++, so segment endSegment is still emitted. For
                    // example, -s 2 -e 4 writes segments 2, 3 and 4 and stops once idx reaches 5.
                    if (endSegment != -1 && idx > endSegment)
                    {
                        break;
                    }
                }

                fs.Close();
                S.Close();

                if (!IsSocket)
                {
                    if (IsJSON)
                    {
                        // Closes the Segment array opened after the header, then the enclosing
                        // JSON objects.
                        streamWriter.Write("\r\n    ]\r\n  }\r\n}");
                    }
                    else
                    {
                        streamWriter.Write(wave.XmlFooter());
                    }
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // offset is the total number of compressed bytes consumed, and idx counts every
                // segment seen, including the ones skipped before the start.
                TimeSpan t = DateTime.Now - startTime;
                Console.WriteLine("\n");
                ConsoleLog(inputStpFile, string.Format("Processed {0} bytes in {1} segments, in {2} sec", offset, idx, Math.Round(t.TotalSeconds, 2)));
                Console.WriteLine("");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            finally
            {
                // Runs on every exit path, including the early return after a failed socket
                // connection, so Main's loop is not left waiting.
                Interlocked.Decrement(ref ThreadCnt);
            }
        }

        /// <summary>
        /// Prints the help text and then calls Exit. It never returns, and callers rely on this to
        /// stop after a bad argument.
        /// </summary>
        static void Usage()
        {
            System.Console.WriteLine("\n\n\nUsage: StpToolkit filename [Additional Arguments] OR StpToolkit -census directory [Aditional Arguments]");
            System.Console.WriteLine("filename = input file");
            System.Console.WriteLine("-o [FilePath] = output file name otherwise filename with .xml extension");
            System.Console.WriteLine("-u = Unity (GE) file (default) or -p Philips file");
            System.Console.WriteLine("-cs = Carescape file");
            System.Console.WriteLine("-xp = exclude parameter data");
            System.Console.WriteLine("-xw = exclude wave data");
            System.Console.WriteLine("-xalrm = exclude alarms");
            System.Console.WriteLine("-v = verbose");
            System.Console.WriteLine("-d = export wave data as float");
            System.Console.WriteLine("-blnk = remove patient name");
            System.Console.WriteLine("-json = write out message as a json file instead of an xml.");
            System.Console.WriteLine("-net = send segments over a socket instead of writing to a file.");
            System.Console.WriteLine("-s [segment #] = Start segment");
            System.Console.WriteLine("-e [segment #] = End segment\n");
            System.Console.WriteLine("-byte [byte offset] = Byte value to start from.\n");
            System.Console.WriteLine("-polldb = Poll database for patient name and MRN. Ensure config file is set properly.");
            System.Console.WriteLine("-stime [Time] = Time to start from. Similar to Start Segment. Must wrap time in quotes (e.g. \"1/1/2015 8:00:00 AM\")");
            System.Console.WriteLine("-etime [Time] = Time to end from. Similar to End Segment. Must wrap time in quotes (e.g. \"1/1/2015 8:00:00 AM\")");
            System.Console.WriteLine("-dir [Directory Entry] = Flag to process multiple Stp files at once. Following parameter must be the input directory. Will process all Stp files in that directory.");
            System.Console.WriteLine("eg. StpToolkit C:\\BedMasterex\\Data\\CCU_BED02\\CCU_BED02-1232915619.Stp -u -s 123 -e 456 -xw");
            System.Console.WriteLine("\nIf performing a census:");
            System.Console.WriteLine("-census = flag to perform a census. Replaces the input Stp file name.");
            System.Console.WriteLine("directory = root directory to search in.");
            System.Console.WriteLine("-u = Unity (GE) file (default) or -p Philips file");
            System.Console.WriteLine("-o [FilePath] = output file name. Excel format default (.xlsx), Other recommended format .txt.");
            System.Console.WriteLine("-xsubdir = do not search sub directories.");
            System.Console.WriteLine("eg. StpToolkit -census C:\\BedMasterEx\\Data\\CCU_11 -u");

            Exit();
        }

        static void Exit()
        {
            // Ends the process with exit code 0, on error paths as well.
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Gathers one table row for each .Stp file under root, through GetFileInfo. It then saves
        /// the table as an .xlsx workbook through Excel interop, or as CSV, or as plain text, and
        /// prints every row to the console. A failed Excel save falls back to CSV. Without -o only
        /// the console output is produced.
        /// </summary>
        static void PerformCensus(string root, bool isunity, bool iscarescape, bool nosubdir, string outfile, bool PollDB, bool IsPiicIX)
        {
            // A root directory that does not exist shows usage and exits.
            if (!Directory.Exists(root)) Usage();

            string StpFile;

            try
            {
                if (nosubdir)
                {
                    foreach (string file in Directory.GetFiles(root, "*.Stp"))
                    {
                        StpFile = file;

                        // An error in one file is logged with that file's path and the scan
                        // continues with the next file.
                        try
                        {
                            GetFileInfo(StpFile, isunity, iscarescape, PollDB, IsPiicIX);
                        }
                        catch (Exception e)
                        {
                            ConsoleLog(StpFile, e.Message);
                        }
                    }
                }
                else
                {
                    // Searches every subdirectory unless -xsubdir was given.
                    foreach (string file in Directory.GetFiles(root, "*.Stp", SearchOption.AllDirectories))
                    {
                        StpFile = file;

                        try
                        {
                            GetFileInfo(StpFile, isunity, iscarescape, PollDB, IsPiicIX);
                        }
                        catch (Exception e)
                        {
                            ConsoleLog(StpFile, e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            bool saveAsExcel = false;
            bool saveAsCsv = false;
            if (outfile != "")
            {
                // This comparison is case-sensitive, so ".XLSX" skips Excel. Since it is not .csv
                // either, that file gets the plain-text layout.
                if (Path.GetExtension(outfile) == ".xlsx")
                {
                    saveAsExcel = true;
                    try
                    {
                        Excel.Application ExcelApp = new Excel.Application();
                        ExcelApp.Workbooks.Add(Missing.Value);
                        Excel._Worksheet workSheet = ExcelApp.ActiveSheet;
                        
                        // Excel cells are 1-based: the column names go in row 1, and table row i
                        // goes in sheet row i + 2.
                        for (int i = 0; i < censusTable.Columns.Count; i++)
                        {
                            workSheet.Cells[1, i + 1] = censusTable.Columns[i].ColumnName;
                        }

                        for (int i = 0; i < censusTable.Rows.Count; i++)
                        {
                            for (int k = 0; k < censusTable.Columns.Count; k++)
                            {
                                workSheet.Cells[i+2, k+1] = censusTable.Rows[i][k];
                            }
                        }
                        
                        try
                        {
                            // With every optional argument left as Missing.Value, SaveAs uses its
                            // default format.
                            workSheet.SaveAs(outfile, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                        }
                        catch (Exception)
                        {
                            System.Console.WriteLine("Excel file could not be saved! Will attempt to make a csv file instead.");
                            saveAsExcel = false;
                            saveAsCsv = true;
                        }
                        finally
                        {
                            // Quit runs in a finally block, so the Excel instance is shut down
                            // whether or not the save succeeded.
                            ExcelApp.Quit();
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception raised while building the sheet ends up here, not only a
                        // missing Excel installation.
                        System.Console.WriteLine("Excel does not appear to be installed on this machine. Will attempt to make a csv file instead.");
                        System.Console.WriteLine("Error: " + e.Message);
                        saveAsExcel = false;
                        saveAsCsv = true;
                    }
                }
            }

            StreamWriter writer = null;

            if (outfile != "")
            {
                // With the CSV fallback, "out.xlsx" becomes "out.csv". A .csv given directly is
                // also written as CSV; any other extension, such as .txt, gets the labelled text
                // layout.
                if (saveAsCsv)
                {
                    outfile = Path.ChangeExtension(outfile, ".csv");
                }

                if (Path.GetExtension(outfile).ToLower() == ".csv")
                {
                    saveAsCsv = true;
                }
            }
            // A successful Excel save writes no text file.
            if (!saveAsExcel && outfile != "") {
                writer = new StreamWriter(outfile, false);
            }

            if (writer != null && saveAsCsv)
            {
                // The CSV header has six columns and leaves out PatientID, matching the row format
                // below.
                writer.WriteLine("File,Patient Name,Start Date,Last Modified,Unit,Bed");
            }

            foreach (DataRow row in censusTable.Rows)
            {
                Console.WriteLine("File: " + row["FileName"]);
                Console.WriteLine("Patient Name: " + row["PatientName"]);
                Console.WriteLine("Patient ID: " + row["PatientID"]);
                Console.WriteLine("Start Date: " + row["StartDate"]);
                Console.WriteLine("File Last Modified: " + row["FileLastModified"]);
                Console.WriteLine("Unit: " + row["Unit"]);
                Console.WriteLine("Bed: " + row["Bed"]);
                Console.WriteLine();

                if (writer != null && saveAsCsv)
                {
                    // File name and patient name are quoted, with embedded quotes doubled, as CSV
                    // expects. The dates, unit and bed are written unquoted.
                    writer.WriteLine(
                        "\"" + row["FileName"].ToString().Replace("\"", "\"\"") + "\"," +
                        "\"" + row["PatientName"].ToString().Replace("\"", "\"\"") + "\"," +
                        row["StartDate"] + "," +
                        row["FileLastModified"] + "," +
                        row["Unit"] + "," +
                        row["Bed"]);
                }
                else if (writer != null)
                {
                    writer.WriteLine("File: " + row["FileName"]);
                    writer.WriteLine("Patient Name: " + row["PatientName"]);
                    writer.WriteLine("Patient ID: " + row["PatientID"]);
                    writer.WriteLine("Start Date: " + row["StartDate"]);
                    writer.WriteLine("File Last Modified: " + row["FileLastModified"]);
                    writer.WriteLine("Unit: " + row["Unit"]);
                    writer.WriteLine("Bed: " + row["Bed"]);
                    writer.WriteLine("");
                }
            }

            if (writer != null)
            {
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Inflates only the file's first block and converts it to XML, keeping parameters and
        /// leaving out waves and alarms. From that XML it takes the patient name and ID. Unit and
        /// bed come from the file name. The start time comes from the name, or failing that from
        /// the first VitalSigns element, and the end is the last write time. A file whose first
        /// block inflates to 64 bytes or fewer gets no row.
        /// </summary>
        static void GetFileInfo(string Stpfile, bool IsUnity, bool IsCarescape, bool PollDB, bool IsPiicIX)
        {
            // open input file
            FileStream fs = new FileStream(Stpfile, FileMode.Open, FileAccess.Read, FileShare.Read);

            byte[] inBuffer;
            if (fs.Length < 8 * 1000 * 1000) inBuffer = new byte[fs.Length];
            else inBuffer = new byte[4 * 1000 * 1000];

            Inflater inflater = new Inflater();
            byte[] outbuf = new byte[inBuffer.Length * 40];

            // A single read from the start of the file is enough, because only the first block is
            // used, so the file is closed straight away.
            int count = fs.Read(inBuffer, 0, inBuffer.Length);
            fs.Close();
            // An empty file still gets a row, with blank text fields and a fixed default date.
            if (count == 0)
            {
                AddToTable(Stpfile, "", new DateTime(1901, 1, 1), new DateTime(1901, 1, 1), "", "", "");
                return;
            }

            inflater.Reset();
            inflater.SetInput(inBuffer);
            // Nothing here catches decompression errors; they reach PerformCensus, which logs
            // them.
            inflater.Inflate(outbuf);

            if (inflater.TotalOut > 64) // ignore small blocks
            {
                byte[] b = new byte[inflater.TotalOut];
                for (int i = 0; i < inflater.TotalOut; i++)
                {
                    b[i] = outbuf[i];
                }

                // Going by argument position, as in the other constructor calls, this keeps
                // parameters and the patient name, excludes waves and alarms, and produces XML
                // rather than JSON or socket output.
                Waveform wave = new Waveform(IsUnity, IsPiicIX, false, true, true, false, false, IsCarescape, false, false, false, Stpfile, PollDB);
                wave.InitWaveChannels(0, 0);
                wave.Add(b, (int)inflater.TotalOut);

                string header = wave.XmlHeader(Stpfile);
                string data = wave.ToXml(0, 0);
                string footer = wave.XmlFooter();

                string patfirstname = string.Empty;
                string patmrn = string.Empty;
                DateTime time = new DateTime(1901, 1, 1);
                string bed = string.Empty;
                string unit = string.Empty;
                try
                {
                    // "CCU_BED02-1232915619.Stp" splits on '-' into two parts. Every part except
                    // the last is rejoined to give "CCU_BED02", and the text after the first '_'
                    // is the bed, "BED02". With no '-', unitBed is empty and Substring throws;
                    // with no '_', indexing [1] throws. Either way the bed is left empty.
                    string file = Path.GetFileName(Stpfile);
                    string[] parts = file.Split('-');
                    string unitBed = string.Empty;
                    for (int i = 0; i < parts.Length - 1; i++)
                    {
                        unitBed += parts[i] + "-";
                    }
                    unitBed = unitBed.Substring(0, unitBed.Length - 1);

                    bed = unitBed.Split('_')[1];
                }
                catch (Exception)
                {
                    bed = string.Empty;
                }

                try
                {
                    string file = Path.GetFileName(Stpfile);
                    string[] parts = file.Split('-');
                    string unitBed = string.Empty;
                    for (int i = 0; i < parts.Length - 1; i++)
                    {
                        unitBed += parts[i] + "-";
                    }
                    unitBed = unitBed.Substring(0, unitBed.Length - 1);

                    // Takes the text before the first '_', so the example above gives "CCU". A
                    // name without '_' makes the unit the whole unit-bed text.
                    unit = unitBed.Split('_')[0];
                }
                catch (Exception)
                {
                    unit = string.Empty;
                }

                try
                {
                    string file = Path.GetFileName(Stpfile);
                    // The text after the first '-', with ".STP" removed in any case, is parsed as
                    // Unix seconds. A name that does not parse falls back to the VitalSigns
                    // element below.
                    string datePart = file.Split('-')[1].ToUpper().Replace(".STP", "");
                    int itime = Convert.ToInt32(datePart);
                    time = ParDateTime(itime);
                }
                catch (Exception)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(data);

                        XmlNodeList vitalSignNodes = doc.GetElementsByTagName("VitalSigns");
                        if (vitalSignNodes.Count > 0)
                        {
                            // Parses the first attribute of the first VitalSigns element as the
                            // start date. If that also fails, the epoch origin is used.
                            time = DateTime.Parse(vitalSignNodes[0].Attributes[0].Value);
                        }
                    }
                    catch (Exception)
                    {
                        time = new DateTime(1970, 1, 1, 0, 0, 0);
                    }
                }


                footer = footer.Replace("\n</BedMasterEx>", "");

                XmlDocument doc2 = new XmlDocument();
                doc2.LoadXml(data);
                // Reads the first PatientName element's text and its ID attribute. If the element
                // has no ID attribute, this throws, and PerformCensus logs the file and adds no
                // row for it.
                XmlNodeList nodelist = doc2.GetElementsByTagName("PatientName");
                if (nodelist.Count > 0)
                {
                    patfirstname = nodelist[0].InnerText;
                    patmrn = nodelist[0].Attributes["ID"].InnerText;
                }

                // Removes a single trailing comma from the name, so "X," becomes "X".
                if (patfirstname.EndsWith(",")) patfirstname = patfirstname.Substring(0, patfirstname.Length - 1);

                DateTime endtime = File.GetLastWriteTime(Stpfile);

                AddToTable(Stpfile, patfirstname, time, endtime, unit, bed, patmrn);
            }
        }

        /// <summary>
        /// Appends one census row. The row's column order is fixed by the table built in
        /// LoadArguments.
        /// </summary>
        static void AddToTable(string file, string patname, DateTime date, DateTime enddate, string unit, string bed, string patID)
        {
            censusRow = censusTable.NewRow();
            censusRow["FileName"] = file;
            censusRow["PatientName"] = patname;
            censusRow["PatientID"] = patID;
            censusRow["StartDate"] = date;
            censusRow["FileLastModified"] = enddate;
            censusRow["Unit"] = unit;
            censusRow["Bed"] = bed;
            censusTable.Rows.Add(censusRow);
        }

        /// <summary>
        /// Turns Unix seconds into local time. The epoch value has no time zone kind, so
        /// ToLocalTime treats it as UTC. For example, 3600 gives one hour past the epoch in UTC,
        /// shown in the machine's local zone.
        /// </summary>
        static DateTime ParDateTime(int unixTime)
        {
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);

            dt = dt.AddSeconds(unixTime);
            return dt.ToLocalTime();
        }

        /// <summary>
        /// The inverse of ParDateTime. A local or unspecified dt is converted to UTC, the epoch is
        /// subtracted, and the seconds are truncated to an int, so a time parsed from the command
        /// line can be compared with block times.
        /// </summary>
        static int GetUTCTime(DateTime dt)
        {
            DateTime dt2 = new DateTime(1970, 1, 1, 0, 0, 0, 0);

            return (int)(dt.ToUniversalTime() - dt2).TotalSeconds;
        }

        /// <summary>
        /// Prefixes each message with the file's path, so that interleaved output from parallel
        /// workers can be told apart, and adds a blank line after it.
        /// </summary>
        private static void ConsoleLog(string file, string msg)
        {
            System.Console.WriteLine(string.Format("{0}: {1}", file, msg));
            System.Console.WriteLine();
        }
    }
}
