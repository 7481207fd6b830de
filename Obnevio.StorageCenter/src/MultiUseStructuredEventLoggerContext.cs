/*
 * Collects log calls into a LogPackage and sends them as one structured event named by eventName
 * when EmitEvent is called, so many Debug, Info, Warn and Error calls yield a single event. Each
 * logging method checks minLogLevel before appending. EmitEvent packages the buffer, sends it and
 * starts a fresh package, so the same instance can be used again. ToString packages and prints the
 * buffer without clearing it.
 */
using Obnevio.StructuredLogger;
using System;
using System.Linq;
using System.Text;

namespace Obnevio.StorageCenter
{
  public class MultiUseStructuredEventLoggerContext : ILoggerContext
  {
    private readonly string eventName;

    /// <summary>
    /// Replaced rather than cleared after each emit, so messages from one EmitEvent never carry
    /// into the next.
    /// </summary>
    private LogPackage logPackage;

    /// <summary>
    /// Holds the enum's default value until SetMinLoglevel is called; a call is dropped when its
    /// level compares below this value.
    /// </summary>
    private LogLevel minLogLevel;

    public MultiUseStructuredEventLoggerContext(string eventName)
    {
      this.eventName = eventName;
      logPackage = new LogPackage();
    }

    public void Debug(string message)
    {
      if (minLogLevel <= LogLevel.Debug)
      {
        logPackage.DebugAppend(message);
      }
    }

    public void Error(Exception ex)
    {
      if (minLogLevel <= LogLevel.Error)
      {
        logPackage.ErrorAppend(ex);
      }
    }

    public void Error(Exception ex, string message)
    {
      if (minLogLevel <= LogLevel.Error)
      {
        logPackage.ErrorAppend(ex, message);
      }
    }

    public void Info(string message)
    {
      if (minLogLevel <= LogLevel.Info)
      {
        logPackage.InfoAppend(message);
      }
    }

    public void Warn(string message)
    {
      if (minLogLevel <= LogLevel.Warn)
      {
        logPackage.WarnAppend(message);
      }
    }

    public void Warn(Exception ex)
    {
      if (minLogLevel <= LogLevel.Warn)
      {
        logPackage.WarnAppend(ex);
      }
    }

    public void Warn(Exception ex, string message)
    {
      if (minLogLevel <= LogLevel.Warn)
      {
        logPackage.WarnAppend(ex, message);
      }
    }

    public void EmitEvent()
    {
      logPackage.Package();
      // BeginEvent is an extension call on this context; Message is read only after Package has
      // run.
      var eventObj = this.BeginEvent(eventName).WithMessage(logPackage.Message);
      if (logPackage.Exception != null)
      {
        eventObj.WithException(logPackage.Exception, true);
      }
      // Maps the package's level to the event level: Warn becomes Warning, and any value without
      // its own case falls back to Info.
      switch (logPackage.LogLevel)
      {
        case LogLevel.Debug:
          eventObj.Level = StructuredEventLevel.Debug;
          break;
        case LogLevel.Info:
          eventObj.Level = StructuredEventLevel.Info;
          break;
        case LogLevel.Warn:
          eventObj.Level = StructuredEventLevel.Warning;
          break;
        case LogLevel.Error:
          eventObj.Level = StructuredEventLevel.Error;
          break;
        default:
          eventObj.Level = StructuredEventLevel.Info;
          break;
      }
      eventObj.EmitEvent();
      // Done after emitting so the next batch starts empty.
      logPackage = new LogPackage();
    }

    public override string ToString()
    {
      // Unlike EmitEvent, this does not replace the package, so the buffered entries stay in place
      // for a later emit.
      logPackage.Package();
      var result = new StringBuilder();
      result.Append("Storage center messages:\r\n");
      result.Append(logPackage.Message);
      if (logPackage.Exception != null)
      {
        result.Append("Storage center exceptions:\r\n");
        result.Append(logPackage.Exception);
      }
      return result.ToString();
    }

    public void SetMinLoglevel(LogLevel logLevel)
    {
      minLogLevel = logLevel;
    }
  }
}
