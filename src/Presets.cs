/*
 * Reads the table of setting presets from the database and reports how many exist and which one is
 * current, meaning the one with the highest SettingPreset_Id. The constructor and every public
 * call query the database again, so each result reflects the database at the moment of the call.
 */
using System;
using System.Data;

namespace SYNORA
{
    public class Presets : IDisposable
    {
        private const string cPresetId = "SettingPreset_Id";
        private const string cCreated = "Created";
        private const string cUserId = "User_Id";
        private const string cUserName = "UserName";

        private DataTable data;

        private int _Count()
        {
            if (data == null)
                return 0;

            return data.Rows.Count;
        }

        private void _Load()
        {
            data = SettingsController.SettingPreset_Get();
        }

        public int Count()
        {
            _Load();
            return _Count();
        }

        public int CurrentPresetId()
        {
            _Load();

            if (_Count() > 0)
            {
                // Sorting the view descending puts the highest id first, so with ids 3, 7 and 5
                // this returns 7; with no rows the method returns 0.
                data.DefaultView.Sort = cPresetId + " desc";
                return (int)data.DefaultView[0][cPresetId];
            }

            return 0;
        }

        public DataTable GetData()
        {
            _Load();
            return data;
        }

        public void Dispose()
        {
            if (data == null)
                return;
            data.Dispose();
        }

        public Presets()
        {
            _Load();
        }
    }
}
