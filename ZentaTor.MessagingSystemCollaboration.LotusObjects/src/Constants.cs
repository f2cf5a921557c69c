/*
 * Holds the name prefix for generated Domino views, plus the file name and root XML of the file
 * that records those views.
 */
using System;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    public class Constants
    {
        public const string ViewNamePrefix = "Zentator IP Console v 1.1 Selection View";
        public const string ViewTrackerFileName = "IPConsoleViewTracker.xml";
        public const string ViewTrackerXmlTemplate = "<ViewTracker ver=\"1.1\"></ViewTracker>";
    }
}
