/*
 * A dictionary of settings keyed by SettingSubject whose indexers return null for an absent key
 * instead of throwing, with an int overload that casts the key to SettingSubject.
 */
using PDT.BL.Common.Classes;
using System.Collections.Generic;

namespace SYNORA
{
    public class SettingsDictionary : Dictionary<SettingSubject, Setting>
    {
        public Setting this[SettingSubject key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }

        public Setting this[int key]
        {
            get => TryGetValue((SettingSubject)key, out var value) ? value : null;
            set => base[(SettingSubject)key] = value;
        }
    }
}
