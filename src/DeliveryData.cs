/*
 * Holds one delivery row read from the server: a Guid key, row and cell indexes (each raised by
 * one when the lamp number is computed), a count, and a status string where "-" means its lamp
 * should be lit.
 */
using System;

namespace WindowsClient
{
    public class DeliveryData
    {
        private Guid _rowID;
        private int _row;
        private int _cell;
        private string _status;
        private int _count;

        public Guid RowID
        {
            get { return _rowID; }
            set { _rowID = value; }
        }
        public int Row
        {
            get { return _row; }
            set { _row = value; }
        }
        public int Cell
        {
            get { return _cell; }
            set { _cell = value; }
        }
        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }
    }
}
