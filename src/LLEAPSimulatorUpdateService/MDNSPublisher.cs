/*
 * Wraps an mDNSPublisher to advertise one service type with a changeable set of text records.
 * RefreshLocalService publishes on first use and pushes Records again only when they differ from
 * the last pushed snapshot. Dispose unpublishes and makes later calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MDNSServices;

namespace LLEAPSimulatorUpdateService
{
    public class MDNSPublisher : IDisposable
    {
        private mDNSPublisher publisher;
        private mZalrevelDNSTypes serviceType;
        private bool isDisposed;
        private Dictionary<string, string> lastPublishedRecords;
        public Dictionary<string, string> Records { get; set; }
        private object lockObj = new object();

        public MDNSPublisher(mZalrevelDNSTypes type)
        {
            serviceType = type;
            Records = new Dictionary<string, string>();
        }

        protected void Publish(int? port)
        {
            if(isDisposed)
                return;

            if (publisher != null)
                return;

            lock (lockObj)
            {
                // The port defaults to 80 when none is given.
                publisher = new mDNSPublisher(serviceType, Records, !port.HasValue ? 80 : port.Value);
                publisher.Publish();
            }
        }

        public void Dispose()
        {
            isDisposed = true;

            if(publisher != null)
            {
                publisher.UnPublish();
                publisher = null;
            }
        }

        public void RefreshLocalService(int? port = null)
        {
            if(isDisposed)
                return;

            if (publisher == null)
                Publish(port);

            lock(lockObj)
            {
                bool needsRepublish = true;
                Dictionary<string, string> records = this.Records;

                // On the first refresh the snapshot is null, so the records are pushed once even
                // though they were just published. SequenceEqual compares key-value pairs in
                // enumeration order.
                if (lastPublishedRecords != null)
                {
                    needsRepublish = !lastPublishedRecords.SequenceEqual(records);
                }

                if (port.HasValue)
                {
                    publisher.SetPort(port.Value);
                }
                
                if (needsRepublish)
                {
                    publisher.ClearRecords();
                    publisher.SetRecords(records);
                    // Stores a copy, so later edits to Records show up as a change on the next
                    // refresh.
                    lastPublishedRecords = new Dictionary<string, string>(records);
                }
            }
        }
    }
}
