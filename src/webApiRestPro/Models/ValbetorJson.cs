/*
 * Capture event shape: captureTime, plate and triggerType are strings, and ntpSync is a bool.
 */
using System;
using System.Web;

namespace webApiRestPro.Models
{
    public class ValbetorJson
    {
        public string captureTime { get; set; }
        public Boolean ntpSync { get; set; }
        public string plate { get; set; }
        public string triggerType { get; set; }
    }
}
