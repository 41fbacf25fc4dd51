using System;
using PDT.BL.Common.Classes;
using SYNORA;

// Uses the library as a caller would, against the database that stubs/db.sh starts.
Console.WriteLine("Company:          " + Utils.GetCompanyName());
Console.WriteLine("Database version: " + Utils.GetDBVersion() + " (patch " + Utils.GetPatchVersion() + ")");

var settings = SettingsManager.GetSettingsManager();
Console.WriteLine("Old logger:       " + settings[SettingSubject.UseOldLogger].BooleanValue);
Console.WriteLine("Scrap unit:       " + settings[SettingSubject.ScrapUnit].StringValue);
Console.WriteLine("Time unit:        " + settings.SettingTimeUnitCode() + ", coefficient " + settings.SettingTimeUnitCoeff());
Console.WriteLine("Maintenance:      " + settings[SettingSubject.MAINTENANCE_EXTSYSTEM].StringValue);

const string layoutKey = "Example.OrderBatchGrid";
if (ClientLayoutController.GetClientLayout(layoutKey) == "")
    ClientLayoutController.SetClientLayout(layoutKey, ClientLayoutController.DEFAULT_ORDERBATCH_LAYOUT);
Console.WriteLine("Layout saved:     " + ClientLayoutController.GetClientLayout(layoutKey));
