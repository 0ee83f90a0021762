/*
 * Holds a status update from the server for one delivery row, matched to a DeliveryData entry by
 * its RowID Guid.
 */
using System;

namespace WindowsClient
{
    public class DeliveryDataInformation
    {
        private Guid _rowID;
        private string _status;

        public Guid RowID
        {
            get { return _rowID; }
            set { _rowID = value; }
        }
        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }
    }
}
