using System;
using SYNORA;

// Uses the library as a caller would, against the database that stubs/db.sh starts.
Console.WriteLine("Database version: " + Utils.GetDBVersion());
