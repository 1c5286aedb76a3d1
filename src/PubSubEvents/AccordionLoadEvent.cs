/*
 * Prism pub/sub event types for broadcasting messages across the app; each carries the payload
 * shown: a bool, a string, or a list of MobileStop.
 */
using System.Collections.Generic;
using TaldeNo.Models;
using Prism.Events;

namespace TaldeNo.PubSubEvents
{
    internal class AccordionLoadEvent : PubSubEvent<bool>
    {
    }

    public class BarCodeCaptureEvent : PubSubEvent<string>
    {
    }
    public class MobileStopsChangedEvent : PubSubEvent<List<MobileStop>>
    {
    }
    public class ScannerConnectionStateEvent : PubSubEvent<string>
    {
    }
    public class DriverMessagesEvent : PubSubEvent<bool>
    {
    }
}
