/*
 * Pairs a name with a DataTable for the entries of GarrozoDataCollection. The pdoDataTable getter
 * creates an empty table when none is set, so it never returns null, while pdoDTCount reads the
 * field directly and counts the rows of whatever table is held.
 */
using System.Data;

namespace GarrozoAndroidConnection
{
    public class GarrozoDataTable
    {
        string mName;
        DataTable mPDO;

        #region Public Interfaces & Functions
        // Properties ////////////////////////////////
        public DataTable pdoDataTable
        {
            get
            {
                if (mPDO == null)
                {
                    mPDO = new DataTable();
                }
                return mPDO;
            }
            set
            {
                mPDO = value;
            }
        }
        public string pdoName
        {
            get
            {
                return mName;
            }
            set
            {
                mName = value;
            }
        }
        public long pdoDTCount
        {
            get
            {
                return mPDO.Rows.Count;
            }
        }
        #endregion

        ~GarrozoDataTable()
        {
        }
    }
}
