using System;
using System.Collections.Generic;

namespace GarrozoAndroidConnection
{
    /// <summary>
    /// Tables are keyed by their position as a string; Item and RemoveAll assume the keys run "1"
    /// to Count.
    /// </summary>
    public class GarrozoDataCollection
    {
        Dictionary<string, object> mCol;
        public GarrozoDataTable Add(string pdoName, System.Data.DataTable pdoDataTable)
        {
            // create a new object

            GarrozoDataTable objNewMember = new GarrozoDataTable();

            // set the properties passed into the method

            objNewMember.pdoName = pdoName;
            objNewMember.pdoDataTable = pdoDataTable;

            mCol.Add(objNewMember.pdoName, objNewMember);

            // return the object created
            return objNewMember;
        }
        public GarrozoDataTable Item(int vntIndexKey)
        {
            //return the object requested

            object objres;
            // An index past the end returns the last table; zero or a negative index returns null.
            if (vntIndexKey <= mCol.Count)
            {
                mCol.TryGetValue(vntIndexKey.ToString(), out objres);
            }
            else
            {
                mCol.TryGetValue(mCol.Count.ToString(), out objres);
            }

            return (GarrozoDataTable)objres;
        }

        public int Count
        {
            get
            {
                return mCol.Count;
            }
        }

        public void Remove(int vntIndexKey)
        {
            //used when removing an element from the collection
            mCol.Remove(vntIndexKey.ToString());
        }

        /// <summary>
        /// Removes keys "1" to Count only; entries under any other name stay.
        /// </summary>
        public void RemoveAll()
        {
            int lngTotal = mCol.Count;
            for (int lngCount = 1; lngCount <= lngTotal; lngCount++)
            {
                mCol.Remove(lngCount.ToString());
            }
        }
        public GarrozoDataCollection()
        {
            //creates the collection when this class is created
            mCol = new Dictionary<string, object>();
        }

        ~GarrozoDataCollection()
        {
        }
    }
}
