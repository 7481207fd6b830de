/*
 * Sends each log call straight out as its own structured event named by eventName, with nothing
 * buffered between calls. Every method first compares its level against minlogLevel, which keeps
 * the enum's default value until SetMinLoglevel is called. Warnings go through WithError.
 * Exceptions passed to Warn are flattened into text with their message and stack trace instead of
 * being attached as exception objects.
 */
using Obnevio.StructuredLogger;
using System;

namespace Obnevio.StorageCenter
{
  public class SingleUseStructuredEventLoggerContext : ILoggerContext
  {
    private readonly string eventName;
    private LogLevel minlogLevel;

    public SingleUseStructuredEventLoggerContext(string eventName)
    {
      this.eventName = eventName;
    }

    public void Debug(string message)
    {
      if (minlogLevel <= LogLevel.Debug)
      {
        var myEvent = this.BeginEvent(eventName).WithMessage(message);
        myEvent.EmitEvent();
      }
    }

    public void Error(Exception ex)
    {
      if (minlogLevel <= LogLevel.Error)
      {
        var myEvent = this.BeginEvent(eventName).WithException(ex, true);
        myEvent.EmitEvent();
      }
    }

    public void Error(Exception ex, string message)
    {
      if (minlogLevel <= LogLevel.Error)
      {
        // Attaches both the caller's message as error text and the exception itself.
        var myEvent = this.BeginEvent(eventName).WithError(message).WithException(ex, true);
        myEvent.EmitEvent();
      }
    }

    public void Info(string message)
    {
      if (minlogLevel <= LogLevel.Info)
      {
        var myEvent = this.BeginEvent(eventName).WithMessage(message);
        myEvent.EmitEvent();
      }
    }

    public void SetMinLoglevel(LogLevel logLevel)
    {
      minlogLevel = logLevel;
    }

    public void Warn(string message)
    {
      if (minlogLevel <= LogLevel.Warn)
      {
        var myEvent = this.BeginEvent(eventName).WithError(message);
        myEvent.EmitEvent();
      }
    }

    public void Warn(Exception ex)
    {
      if (minlogLevel <= LogLevel.Warn)
      {
        // Only the exception's message and stack trace are written; its type and inner exceptions
        // are not.
        var myEvent = this.BeginEvent(eventName).WithError("Warn : " + ex.Message + "\r\nStackTrace : " + ex.StackTrace);
        myEvent.EmitEvent();
      }
    }

    public void Warn(Exception ex, string message)
    {
      if (minlogLevel <= LogLevel.Warn)
      {
        // Same layout as the one-argument overload, with the caller's message placed first.
        var myEvent = this.BeginEvent(eventName).WithError("Message : " + message + "\r\nWarn : " + ex.Message  + "\r\nStackTrace : " + ex.StackTrace);
        myEvent.EmitEvent();
      }
    }
  }
}
