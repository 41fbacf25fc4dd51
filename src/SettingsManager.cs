/*
 * Keeps one process-wide set of settings for the current preset, which is the preset with the
 * highest id. LoadSettings reads that preset's values and the valid values, builds a Setting per
 * row, and swaps in the whole dictionary under a lock. The Settings property loads lazily and
 * reloads when the project's preset id, read through GetCurPresetId, is higher than the loaded
 * one; it then reports the id back through SetCurPresetId. GetSettingsTree caches the tree table,
 * reloads settings when the tree or the current preset changes, and returns a localized copy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PDT.BL.AXS.Managers;
using PDT.BL.Common.Classes;
using PDT.BL.Common.Extensions;
using pdtTek;

namespace SYNORA
{
    public class SettingsManager : ISettingsManager, IDisposable
    {
        private readonly object LockObject = new object();

        public Presets Presets { get; set; } = new Presets();

        public int CurrentPresetId { get; set; }

        /// <summary>
        /// When this is null, the Settings getter treats the project preset id as 0 and never
        /// reloads because of a preset switch.
        /// </summary>
        public GetCurSettingPresetIdFromProject GetCurPresetId = null;
        /// <summary>
        /// Defaults to a no-op, so the Settings getter can call it even when no project handler is
        /// attached.
        /// </summary>
        public SetCurSettingPresetIdInProject SetCurPresetId = new SetCurSettingPresetIdInProject(delegate (int curPreset_Id) { });

        /// <summary>
        /// Cached tree table, replaced only when _IsTreeTableChanged reports a difference; callers
        /// receive copies.
        /// </summary>
        private DataTable _SettingsTree;
        private const string cLocalizationKey = "Name";

        /// <summary>
        /// Has a side effect: when the database's current preset differs, it stores the new id in
        /// CurrentPresetId before returning true, so a second call right after it returns false.
        /// </summary>
        private bool _IsChangedCurrentPreset_CheckNChange()
        {
            int curPresetId = Presets.CurrentPresetId();

            if (curPresetId != CurrentPresetId)
            {
                CurrentPresetId = curPresetId;
                return true;
            }

            return false;
        }

        const string COLUMN_NAME = "Name", COLUMN_DESCRIPTION = "Description", COLUMN_ID = "Id";
        public const string COLUMN_CATEGORY_SORT_NO = "CategorySortNo", COLUMN_SETTING_SORT_NO = "SettingSortNo"; 
        const string COLUMN_PARENT_ID = "ParentId", COLUMN_IS_CATEGORY = "IsCategory";
        const string 
            SETTING_LOCALIZATION_KEY_DESC_SUFFIX = "_Desc";

        /// <summary>
        /// Проверяет изменились ли 1-е 2 колонки, поскольку их достаточно для определения изменений всей таблицы
        /// </summary>
        private bool _IsTreeTableChanged(DataTable oldT, DataTable newT)
        {
            // A missing table or a different row count means changed; two empty tables mean
            // unchanged.
            if (oldT == null || newT == null || oldT.Rows.Count != newT.Rows.Count)
                return true;

            if (oldT.Rows.Count == 0)
                return false;

            var columnsToCompare = new[] { COLUMN_ID, COLUMN_IS_CATEGORY };
            // ToTable with distinct set to true keeps one row per Id and IsCategory pair, so the
            // primary key set below never meets duplicates.
            var t1 = oldT.DefaultView.ToTable(true, columnsToCompare);
            var t2 = newT.DefaultView.ToTable(true, columnsToCompare);
            // Keyed on both columns, the merge adds only the new rows that the old table lacks;
            // with equal row counts, any such row means the tree changed.
            t1.PrimaryKey = new[] { t1.Columns[COLUMN_ID], t1.Columns[COLUMN_IS_CATEGORY] };
            // Marks every row of t1 as Unchanged, so after the merge only rows brought in from t2
            // carry the Added state. For example, old pairs (1,0),(2,0) and new pairs (1,0),(3,0)
            // add (3,0), so the tree counts as changed.
            t1.AcceptChanges();
            t1.Merge(t2);
            return t1.GetChanges(DataRowState.Added) != null;
        }

        /// <summary>
        /// Загружает все настройки из текущего пресета "как есть" , без привязки к текущему языку
        /// </summary>
        private DataTable _LoadSettingsTree()
        {
            return SettingsController.SettingTree_Get();
        }

        public DataTable GetSettingsTree(string cult, Boolean toDecrypt)
        {
            // With no Presets object, the method returns null instead of a table.
            if (Presets == null)
                return null;

            var newTable = _LoadSettingsTree();

            // On the first call the cache is null, so the new table is always taken and the
            // settings are loaded; on later calls an unchanged tree leads to the preset check,
            // which also updates CurrentPresetId.
            if (_IsTreeTableChanged(_SettingsTree, newTable))
            {
                _SettingsTree = newTable;
                // не пересортируем, поскольку следом идет перезагрузка всего 
                LoadSettings(toDecrypt);
            }
            else if (_IsChangedCurrentPreset_CheckNChange())
            {
                LoadSettings(toDecrypt);
            }

            // Works on a copy, so the localized names and the added Description column never reach
            // the cached table, and the next comparison still runs on raw data.
            var table = _SettingsTree.Copy();
            table.Columns.Add(COLUMN_DESCRIPTION, typeof(string));

            Array.ForEach(table.Select(), row => { LocalizeSettingRow(row, cult); });

            return table;
        }

        static void LocalizeSettingRow(DataRow row, string culture)
        {
            var parentRowId = row.CastAs<string>(COLUMN_PARENT_ID);
            if (parentRowId.Length > 1 && parentRowId[0] == 'C') parentRowId = parentRowId.Substring(1); //чтоб не генерировалось на клиентах, поддерживающих старый формат

            var rowKey = row[COLUMN_NAME].ToString();

            var categorySortNumber = row.CastAs(COLUMN_CATEGORY_SORT_NO, 0);
            var settingSortNumber = row.CastAs(COLUMN_SETTING_SORT_NO, 0);
            
            // Category rows get only their category number, while setting rows get the category
            // and setting numbers: category 3 gives "3." and its second setting "3.2", and the
            // name becomes "3.2" followed by the localized text.
            var sortNoString = string.Format(row.CastAs<string>(COLUMN_IS_CATEGORY) == "1" ? "{0}." : "{0}.{1}"
                , categorySortNumber, //Нумерация с 1
                settingSortNumber //Нумерация с 1
                );
            row[COLUMN_NAME] = string.Format("{0} {1}", sortNoString, TekText.GetString(culture, rowKey));
            
            // The description text is looked up under the name key plus "_Desc", so the key "Foo"
            // gives "Foo_Desc".
            row[COLUMN_DESCRIPTION] = TekText.GetString(culture, rowKey + SETTING_LOCALIZATION_KEY_DESC_SUFFIX);
        }

        public ISetting this[SettingSubject setting]
        {
            // Returns null for an unknown subject; each read goes through the Settings getter,
            // which may reload the settings first.
            get { return Settings.ContainsKey(setting) ? Settings[setting] : null; }
        }

        public SettingsDictionary Settings {
            get
            {
                try {
                    // The first access loads the settings; later accesses reload only when the
                    // project reports a higher preset id than the loaded one, so a project id of 0
                    // never triggers a reload.
                    if (settings == null)
                    {
                        LoadSettings();
                    }
                    else {
                        var projectPresetId = GetCurPresetId != null ? GetCurPresetId() : 0; // 0 - preset was not switched
                        if (CurrentPresetId < projectPresetId)
                            LoadSettings();
                    }
                }
                catch (Exception)
                {
                    // If loading fails, for example while decrypting the mail values, it loads
                    // again without decrypting; an exception from this second load is not caught.
                    LoadSettings(false);
                    // раз не можем перезагрузить настройки, значит не знаем их. И правильно. Т.е. норма
                }

                // Every read pushes the loaded preset id back to the project.
                if (SetCurPresetId != null)
                    SetCurPresetId(CurrentPresetId);                    

                return settings;
            }
        }

        /// <summary>
        /// Performance: Выделено в отдельный метод, поскольку при каждом обращении к Unit.Norma пересчитывался коэффициент  пересчета времени из настроек
        /// Множественного  обращения к <see cref="SettingsManager.Settings"/> Усиливает эффект
        /// </summary>
        public double SettingTimeUnitCoeff()
        {
            try
            {
                // Expects the time unit value as pipe-separated parts and parses the third part as
                // an integer, so "x|min|60" gives 60. A missing setting, fewer than three parts or
                // a non-integer part all end in the fallback 60.
                return int.Parse(Settings[SettingSubject.Time_Unit_Criteria].StringValue.Split('|')[2]);
            }
            catch
            {
                return 60;
            }
        }

        /// <summary>
        /// Performance: Выделено в отдельный метод, поскольку при каждом обращении к Unit.Norma пересчитывался код времени из настроек
        /// Множественного  обращения к <see cref="SettingsManager.Settings"/> Усиливает эффект
        /// </summary>
        public string SettingTimeUnitCode()
        {
            try
            {
                // Uses the same layout as SettingTimeUnitCoeff but takes the second part, so
                // "x|min|60" gives "min"; any failure gives an empty string.
                return Settings[SettingSubject.Time_Unit_Criteria].StringValue.Split('|')[1];
            }
            catch
            {
                return string.Empty;
            }
        }

        private DataTable _LoadSettingsFromPreset(int PresetId)
        {
            return SettingsController.SettingValue_Get(PresetId);
        }

        private DataTable _LoadSettingValidData()
        {
            return SettingsController.SettingValidValue_Get();
        }

        private const string 
            cSetId = "SettingSubject_Id", 
            cSetName = "SettingSubjectName", 
            cSetType = "SettingType", 
            cSetValue = "SettingValue", 
            cSetValidValue = "SettingValidValue", 
            cSetIsDefault = "IsDefault", 
            cSetMinValue = "SettingMinValue", 
            cSetGroupedUnderId = "GroupedUnderSettingId",
            cSetMaxValue = "SettingMaxValue";

        /// <summary>
        /// Builds a Setting from one value row, using the subject name as both Name and
        /// LocalizationKey; the valid values, default and StringValue are left for the caller to
        /// fill. A missing or null GroupedUnderSettingId column gives subject 0, and the id column
        /// is cast directly, so it must hold an int.
        /// </summary>
        private Setting DBRowToSetting(DataRow row)
        {
            var setId = (int)row[cSetId];

            var setMinValue = row[cSetMinValue].ToString();
            var setMaxValue = row[cSetMaxValue].ToString();
            var setName = row[cSetName];
            var setType = Setting.GetTypeFromString(row[cSetType]);
            var groupedUnderId = (SettingSubject)(row.Table.Columns.Contains(cSetGroupedUnderId) && !row.IsNull(cSetGroupedUnderId) ? (int)row[cSetGroupedUnderId] : 0);
            return new Setting(setId, setName.ToString(), setName.ToString(), setType, null, string.Empty, setMinValue, setMaxValue,groupedUnderId);
        }

        private void LoadSettings(bool toDecrypt = true)
        {                

            // очередной Thread Safe 
            lock (LockObject)
            {
                // Refreshes the current preset id inside the lock, so the id and the loaded values
                // belong together.
                CurrentPresetId = Presets.CurrentPresetId();

                // берем из текущего PresetID
                DataTable presetValues = _LoadSettingsFromPreset(CurrentPresetId);
                DataTable validData = _LoadSettingValidData();
                SettingsDictionary res = new SettingsDictionary();

                foreach (DataRow row in presetValues.Rows)
                {
                    var setting = DBRowToSetting(row);

                    var validValues = new List<string>();
                    string defaultValue = string.Empty;

                    // One view is refiltered for each setting; ToTable takes a snapshot of the
                    // filtered rows before the next setting changes the filter.
                    validData.DefaultView.RowFilter = string.Format("{0} = {1}", cSetId, (int)setting.Id);
                    foreach (DataRow rowValid in validData.DefaultView.ToTable().Rows)
                    {
                        validValues.Add(rowValid[cSetValidValue].ToString());
                        // If several rows are flagged as default, the last one read wins; with
                        // none flagged, the default stays empty.
                        if (Convert.ToBoolean(rowValid[cSetIsDefault]))
                            defaultValue = rowValid[cSetValidValue].ToString();
                    }

                    setting.ValidValues = validValues;
                    setting.DefaultValue = defaultValue;
                    // A database NULL becomes empty text, so StringValue is never null after
                    // loading.
                    setting.StringValue = Convert.IsDBNull(row[cSetValue]) ? string.Empty : row[cSetValue].ToString();                                        

                    #region Decrypt email settings

                    // When decrypting, a mail password whose stored text decrypts to something
                    // non-empty is shown only as eight asterisks, and a mail user name is replaced
                    // by its decrypted text; with toDecrypt false, both keep their stored text.
                    if (toDecrypt)
                    {
                        if (setting.Name == cSETMailPassword && !string.IsNullOrEmpty(setting.StringValue) && !string.IsNullOrEmpty(KeyManager.CryptographicUtility.Decrypt(setting.StringValue)))                        
                            setting.StringValue = "********";                                                

                        if (setting.Name == cSETMailUserName && !string.IsNullOrEmpty(setting.StringValue) && !string.IsNullOrEmpty(KeyManager.CryptographicUtility.Decrypt(setting.StringValue)))
                            setting.StringValue = KeyManager.CryptographicUtility.Decrypt(setting.StringValue);
                    }

                    #endregion


                    // Add throws on a repeated SettingSubject_Id, which aborts the load and leaves
                    // the previous dictionary in place.
                    res.Add(setting.Id, setting);
                }

                // The new dictionary is assigned only after every row has succeeded, so readers
                // see either the old set or the complete new one.
                settings = res;                
            }

        }

        private const string
            cSETMailPassword = "cSETMailPassword",
            cSETMailUserName = "cSETMailUserName";

        /// <summary>
        /// Forces a reload whatever the preset ids are, and falls back to a load without
        /// decryption, as the Settings getter does.
        /// </summary>
        public void RefreshSettings()
        {
            try
            {
                LoadSettings();
            }
            catch (Exception)
            {
                LoadSettings(false);
                // раз не можем перезагрузить настройки, значит не знаем их. И правильно. Т.е. норма
            }

        }

        /// <summary>
        /// Reads another preset's values without touching the current settings or CurrentPresetId.
        /// Valid values and defaults come from the current Settings by id and share their lists, so
        /// every subject in that preset must also exist in the current set. Values are not
        /// decrypted here.
        /// </summary>
        public SettingsDictionary LoadSettingsFromPresetId(int Preset_Id)
        {
            DataTable presetValues = _LoadSettingsFromPreset(Preset_Id);
            // мы сейчас не знаем какие значения, какого типа - а нам нужно вернуть Settings

            SettingsDictionary res = new SettingsDictionary();

            foreach (DataRow row in presetValues.Rows)
            {
                var setting = DBRowToSetting(row);
                setting.ValidValues = Settings[setting.Id].ValidValues;
                setting.DefaultValue = Settings[setting.Id].DefaultValue;
                setting.StringValue = row[cSetValue] != DBNull.Value ? row[cSetValue].ToString() : string.Empty;

                res.Add((SettingSubject)row[cSetId], setting);
            }

            return res;
        }

        private SettingsDictionary settings;
        
        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two threads that both saw null from creating two instances.
        /// </summary>
        public static SettingsManager GetSettingsManager()
        {
            if (_Instance == null)
            {
                lock (StaticLockObject)
                {
                    if (_Instance == null)  // проверяем еще раз
                        _Instance = new SettingsManager();
                }
            }

            return _Instance;
        }
        
        private static readonly object StaticLockObject = new object();

        private static SettingsManager _Instance;

        private SettingsManager()
        {
            // The Presets property initializer has already run and loaded the presets table, so
            // this reads the current id from it.
            CurrentPresetId = Presets.CurrentPresetId();
            _LoadSettingsTree();
        }

        public void Dispose()
        {
            // Releases the presets and tree tables and clears the singleton, so the next
            // GetSettingsManager call builds a new manager.
            Presets?.Dispose();
            _SettingsTree?.Dispose();
            var instance = _Instance;
            _Instance = null;
            instance?.Dispose();
        }
    }
}
