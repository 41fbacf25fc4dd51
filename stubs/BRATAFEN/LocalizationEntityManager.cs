// Replaces the maker's library BRATAFEN.Data.Managers, which can't be had: entity-name translations.
using System;
using System.Data;
using BRATAFEN.Data.LocalizationEntityType;

namespace BRATAFEN.Data.Managers
{
    public static class LocalizationEntityManager
    {
        public static DataTable Localize(TypesEnum type, DataTable dt, string language, string idField, string nameField) =>
            throw new NotImplementedException();
    }
}
