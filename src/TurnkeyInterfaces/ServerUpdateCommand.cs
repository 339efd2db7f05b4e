namespace TurnkeyInterfaces
{
    public class ServerUpdateCommand
    {
        public int MNo { get; set; }

        private static int _MNoCounter = 0;
        public ServerUpdateCommand()
        {
            // Each instance takes the next number from a static counter shared by all subclasses;
            // the increment is atomic, so concurrent constructions get distinct numbers.
            MNo = System.Threading.Interlocked.Increment(ref _MNoCounter);
        }
        public string CType
        {
            get
            {
                return GetType().Name;
            }
        }

        string _immutablekey = null;

        protected virtual string InitKey()
        {
            return "";

        }

        /// <summary>
        /// The key is computed once by InitKey and cached until RefreshIdKey clears it.
        /// </summary>
        public string IdKey()
        {
            if (_immutablekey == null)
                _immutablekey = InitKey();
            return _immutablekey;
        }


        public void RefreshIdKey()
        {
            _immutablekey = null;
        }

        public bool IsGarbage { get; set; }
    }
}
