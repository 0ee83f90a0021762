/*
 * Carries one background poll's outcome to the UI: a status word that picks the handling branch,
 * plus an optional payload such as error text.
 */
namespace WindowsClient
{
    public class DataArgumnets
    {
        private string _status;
        private object _data;

        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }
        public object Data
        {
            get { return _data; }
            set { _data = value; }
        }
    }
}
