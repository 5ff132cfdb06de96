/*
 * Serilog enricher that copies a logged exception's type, message and stack trace into separate
 * properties and tags every event with a CorrelationId.
 */
using Serilog.Core;
using Serilog.Events;

namespace DORBENO.Importer.Worker.Extensions;

public class CorrelationIdEnricher : ILogEventEnricher
{

    /// <summary>
    /// AsyncLocal keeps the value set by SetCorrelationId for the current async flow and the work
    /// started from it, so concurrent flows do not see each other's ids.
    /// </summary>
    private static AsyncLocal<string> _correlationId = new AsyncLocal<string>();
    public static void SetCorrelationId(string correlationId) => _correlationId.Value = correlationId;


    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (logEvent.Exception != null)
        {
            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("ExceptionType", logEvent.Exception.GetType().FullName));
            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("ExceptionMessage", logEvent.Exception.Message));
            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("ExceptionStackTrace", logEvent.Exception.StackTrace));
        }

        // Without a set id, each event gets its own new GUID, so such events share no id.
        // AddPropertyIfAbsent leaves an already present CorrelationId untouched.
        var correlationId = _correlationId.Value ?? Guid.NewGuid().ToString();
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("CorrelationId", correlationId));
    }
}
