/*
 * Collects error and warning messages in two separate lists that checking code clears and fills
 * and callers read; the counts come straight from those lists, so they always match what the list
 * properties hold.
 */
using System.Collections.Generic;

namespace PRONTO82
{
    public class ErrorWarning
    {
        private List<string> _listErrorMessage = new List<string>();
        private List<string> _listWarningMessage = new List<string>();

        public void Clear()
        {
            this._listErrorMessage.Clear();
            this._listWarningMessage.Clear();
        }

        public void AddErrorMessage(string Message)
        {
            this._listErrorMessage.Add(Message);
        }

        public void AddWarningMessage(string Message)
        {
            this._listWarningMessage.Add(Message);
        }

        /// <summary>
        /// Returns the live list, not a copy, so anything a caller adds or removes here is seen by
        /// later reads and by CountError.
        /// </summary>
        public List<string> ErrorMessage
        {
            get
            {
                return _listErrorMessage;
            }
        }

        public List<string> WarningMessage
        {
            get
            {
                return _listWarningMessage;
            }
        }

        public int CountError
        {
            get
            {
                return ErrorMessage.Count;
            }
        }

        public int CountWarning
        {
            get
            {
                return WarningMessage.Count;
            }
        }

        /// <summary>
        /// MemberwiseClone copies the two list references, so the copy and the original share the
        /// same lists.
        /// </summary>
        public ErrorWarning ShallowCopy()
        {
            return (ErrorWarning)this.MemberwiseClone();
        }

    }
}
