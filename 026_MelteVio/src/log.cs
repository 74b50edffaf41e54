/*
 * A static logger that formats each line with an optional clock time, native thread id and
 * indentation, then writes it under a lock to the console, a file or any TextWriter. The static
 * constructor fills a table of indentation strings and points output at the console, so logging
 * works before any Init call. The Init overloads set the threshold and replace the writer. Level
 * checks compare the static TraceLevel against the enum's numeric order, so a higher threshold
 * lets more messages through. EnterBlock pairs Indent and Unindent around a using scope, and
 * TestLog drives the logger from Main.
 */
using System;
using System.IO;
using System.Text;

namespace MelteVio
{

public class Log
{
    public static TraceLevel TraceLevel;
    public static bool PrintTime;
    public static bool PrintThreadId;
    /// <summary>
    /// The single destination for every Write; SetOut replaces it and Uninit closes it.
    /// </summary>
    private static TextWriter writer;
    private static readonly object writeLock = new object();

    // indentation
    private static string[] indentation;
    /// <summary>
    /// Current nesting level read by every Write; extra Unindent calls can push it below zero.
    /// </summary>
    private static int indent;
    private static int INDENT_WIDTH;
    private static int INDENTATION_LENGTH;
    
    static Log()
    {
        writer = null;
        indent = 0;
        INDENT_WIDTH = 2;   // spaces
        INDENTATION_LENGTH = 50;
        indentation = new String[INDENTATION_LENGTH];
        for (int i = 0; i < INDENTATION_LENGTH; i++)
        {
            // Entry i holds i * INDENT_WIDTH spaces, so entry 3 is six spaces; levels 0 to 49 are
            // cached.
            indentation[i] = new String(' ', i * INDENT_WIDTH);
        }
        // TL_Junk is the highest level, so everything is logged until Init lowers the threshold.
        TraceLevel = TraceLevel.TL_Junk;
        PrintTime = true;
        PrintThreadId = true;
        
        SetOut(Console.Out);
    }
    
    public static void Init(TraceLevel traceLevel)
    {
        TraceLevel = traceLevel;
        SetOut(Console.Out);
    }

    public static void Init(TraceLevel traceLevel, string logFilePath, bool append)
    {
        TraceLevel = traceLevel;
        SetOut(logFilePath, append);
    }
    
    public static void Init(TraceLevel traceLevel, TextWriter writer)
    {
        TraceLevel = traceLevel;
        SetOut(writer);
    }
    
    /// <summary>
    /// Closes whatever writer was last installed, which is the console writer if no file was set.
    /// </summary>
    public static void Uninit()
    {
        writer.Close();
    }
    
    public static void SetOut(string logFilePath, bool append)
    {   
        // Append keeps existing content, while Create truncates or creates the file;
        // FileShare.Read lets other readers open it meanwhile.
        FileMode fileMode = (append) ? FileMode.Append : FileMode.Create; 
        FileStream stream;
        stream = File.Open(logFilePath, fileMode, FileAccess.Write, FileShare.Read);
        writer = new StreamWriter(stream);
        // The banner depends on TraceLevel already holding the new threshold, which the Init
        // overload sets before calling this.
        if (IsInfo)
        {
            writer.WriteLine("{0} Log started {0}", 
                new string('-', 30));
            writer.Flush();
        }
    }
    
    public static void SetOut(TextWriter writer)
    {
        Log.writer = writer;
    }
    
    public static string Indentation
    {
        get
        {
            return GetIndentation(indent);
        }
    }
    
    public static string GetIndentation(int indent)
    {
        // A negative level from unbalanced Unindent calls yields no indentation rather than an
        // error.
        if (indent <= 0)
        {
            return "";
        }
        
        if (indent < INDENTATION_LENGTH)
        {
            return indentation[indent];
        }
        
        // Past the cache a string is built per call, so level 60 gives 120 spaces.
        return new string(' ', indent * INDENT_WIDTH);
    }
    
    public static void Indent()
    {
        ++indent;
    }
    
    public static void Unindent()
    {
        --indent;
    }
    
    public static bool IsError
    {
        get
        {
            return TraceLevel >= TraceLevel.TL_Error;
        }
    }
    
    public static bool IsWarn
    {
        get
        {
            return TraceLevel >= TraceLevel.TL_Warn;
        }
    } 
    
    public static bool IsInfo
    {
        get
        {
            return TraceLevel >= TraceLevel.TL_Info;
        }
    }
    
    public static bool IsJunk
    {
        get
        {
            return TraceLevel >= TraceLevel.TL_Junk;
        }
    }
    
    /// <summary>
    /// Constructing an instance only writes one line; the object holds no state.
    /// </summary>
    public Log(string format, params object[] args)
    {
        Write(format, args);
    }
    
    public static void Write(string format, params object[] args)
    {
        StringBuilder sb = new StringBuilder();
        if (PrintTime)
        {
            // The hh pattern is a 12-hour clock with milliseconds, giving text such as
            // "01:05:09.123 ".
            sb.Append(DateTime.Now.ToString("hh:mm:ss.fff "));
        }
        if (PrintThreadId)
        {
            sb.AppendFormat("[{0}] ", PInvoke.GetCurrentThreadId());
        }
        sb.Append(Indentation);
        sb.AppendFormat(format, args);
        // The line is built outside the lock; the lock keeps whole lines from different threads
        // from interleaving.
        lock (writeLock)
        {
            writer.WriteLine(sb.ToString());
            writer.Flush();
        }
    }
    
    public static void Write(TraceLevel level, string format, 
        params object[] args)
    {
        // With TraceLevel at TL_Info (3) and level TL_Junk (4), 3 >= 4 fails and nothing is
        // written.
        if (TraceLevel >= level)
        {
            Write(format, args);
        }
    }
    
    public static void Error(string format, params object[] args)
    {
        if (TraceLevel >= TraceLevel.TL_Error)
        {
            Write(format, args);
        }
    }
    
    public static void Warn(string format, params object[] args)
    {
        if (TraceLevel >= TraceLevel.TL_Warn)
        {
            Write(format, args);
        }
    }
    
    public static void Info(string format, params object[] args)
    {
        if (TraceLevel >= TraceLevel.TL_Info)
        {
            Write(format, args);
        }
    }
    
    public static void Junk(string format, params object[] args)
    {
        if (TraceLevel >= TraceLevel.TL_Junk)
        {
            Write(format, args);
        }
    }
}

/// <summary>
/// Used in a using statement so the indentation is undone when the scope ends.
/// </summary>
public class EnterBlock : IDisposable
{
    //
    // Enting a block by incrementing the indentation level; the decrement
    // will be done when the instance is disposed, i.e. at the closing
    // brace.
    //    
    public EnterBlock()
    {
        Log.Indent();
    }
    
    /// <summary>
    /// Stays empty with the parameterless constructor, yet Dispose still logs an Info line for it.
    /// </summary>
    string CallInfo = "";
    public EnterBlock(string format, params object[] args)
    {
        CallInfo = String.Format(format, args);
        Log.Info("{0} -->", CallInfo);
        Log.Indent();
    }
    
    public void Dispose()
    {
        // Unindenting first makes the exit line align with the entry line.
        Log.Unindent();
        Log.Info("<-- {0}", CallInfo);
    }
}

public enum TraceLevel
{
    TL_None = 0,
    /// <summary>
    /// Shares 0 with TL_None, so Write(TL_Always, ...) passes for every defined threshold.
    /// </summary>
    TL_Always = 0,
    TL_Error = 1,
    TL_Warn = 2,
    TL_Info = 3,
    TL_Junk = 4
}


public class TestLog 
{
    [STAThread]
    public static void Main(string[] args)
    {
        int n = 1;
        if (args.Length > 0)
            n = int.Parse(args[0]);
        Console.WriteLine("n: {0}", n);
        // With TL_Info, the Error, Warn and Info calls and plain Write lines pass, while Junk is
        // dropped.
        Log.Init(TraceLevel.TL_Info, "d:\\telvovex\\projects\\log\\bin\\debug\\log.txt", true);
        Log.Write("Start...");
        Log.Indent();
        Log.Info("Info: 1");
        Log.Indent();
        Log.Error("Error: 2");
        Log.Write("This is a test: {0}", 1);
        Log.Unindent();
        Log.Warn("Warn: 2");
        Log.Unindent();
        for (int i = 0; i < n; ++i)
        {
            Log.Info("i: {0}", i);
        }
        Log.Write("End of test");
        Log.Uninit();
        }
}

/// <summary>
/// GetCurrentThreadId comes from kernel32.dll, so Write needs Windows when PrintThreadId is set.
/// </summary>
public class PInvoke
{
    // http://www.pinvoke.net/default.aspx/kernel32.getcurrentthreadid
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    public static extern uint GetCurrentThreadId();
}

}
