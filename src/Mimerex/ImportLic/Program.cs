/*
 * Reads a semicolon-separated CSV file and writes software licence data into a SQL Server asset
 * database, in one of two modes chosen by /mode. Main checks the switches and the database
 * version, then ProcessCSV opens the file and one connection and passes both to ImportLicenses or
 * UpdateItems. Each mode makes two passes. The check pass validates every row, resolves names to
 * database ids, caches them and records bad rows. The import pass runs only with /import and only
 * when the check found no errors or /force is set. Counters, the ignored-row list and the parsed
 * command line are static fields shared by every method, and nothing resets them during a run.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ImportLic.UpdateItems;

namespace Mimerex.ImportLic
{
  /// <summary>
  /// Static entry class. All state lives in the static fields declared at its end, so every method
  /// below reads and updates the same counters and the same ignored-row list.
  /// </summary>
  class Program
  {
    /// <summary>
    /// Zero-based column indexes of an ImportLicenses row, in file order: licence columns 0–13,
    /// item columns 14–19 and document columns 20–25. ColCount (26) is the full width that short
    /// rows are padded to in the import pass. Reordering members shifts every column read by both
    /// passes.
    /// </summary>
    enum ColDefImpLic
    {
      LicProduct = 0,
      LicName,
      LicCount,
      LicCAL,
      LicValidFrom,
      LicValidTo,
      LicUpgTo,
      LicType,
      LicAK,
      LicIN,
      LicCertNo,
      LicCostCentre,
      LicOrganization,
      LicNote,
      ItmPcUser,
      ItmAK,
      ItmCostCentre,
      ItmIN,
      ItmReq,
      ItmNote,
      DocNo,
      DocNo2,
      DocDate,
      DocAttachment,
      DocReseller,
      DocNote,
      ColCount,
    }

    /// <summary>
    /// Zero-based column indexes of an UpdateItems row. ColCount (4) is also the minimum width a
    /// row must have, because every one of the four columns is read.
    /// </summary>
    enum ColDefUpdIte
    {
      UId = 0,
      LicCount,      
      UserEmail,
      UserName,
      ColCount,
    }

    /// <summary>
    /// A row needs at least the licence part, columns 0–13, so the minimum is the index of the
    /// first item column, 14. Item and document columns are optional and are read only after a
    /// length check or after padding.
    /// </summary>
    const int ncMinCols = (int)ColDefImpLic.ItmPcUser;

    /// <summary>
    /// Licensing model read from the LicCAL column. The numeric values are written unchanged as
    /// LicKindId, and UpdateItems compares a stored LicKindId with PerUser (2). Err marks text that
    /// matches no model; a row carrying it is rejected before any insert.
    /// </summary>
    enum LicMode
    {
      PerDevice = 1,
      PerUser = 2,
      PerConnection = 3,
      PerProcessor = 4,
      PerCore = 5 ,
      Err
    }

    /// <summary>
    /// Licence type read from the LicType column. These values are not stored directly: both the
    /// search and the insert map each one to an EnumTransType value through a switch. Err marks
    /// unrecognised text.
    /// </summary>
    enum LicType
    {
      Normal = 0,
      OEM = 1,
      Multi = 2,
      Float = 3,
      CAL = 4,
      Err,
    }

    // ------------------------------------------------------------------------
    // Name/purpose: ConnectionString property
    // ------------------------------------------------------------------------
    private static string ConnectionString
    {
      // /conn takes precedence over /server with /db. The built string uses Windows authentication
      // and TrustServerCertificate=True. Null is returned when neither form is complete, a case
      // Main rejects before the property is first used. The string is rebuilt on every read.
      get
      {
        if (CmdLine[CmdParam.Conn].IsPresent)
        {
          return CmdLine[CmdParam.Conn].Value;
        }
        if (CmdLine[CmdParam.Server].IsPresent && CmdLine[CmdParam.Db].IsPresent)
        {
          return "Data Source=" + CmdLine[CmdParam.Server].Value + ";Initial Catalog=" + CmdLine[CmdParam.Db].Value +
            ";Integrated Security=True;TrustServerCertificate=True";
        }
        return null;
      }
    }

    enum Mode
    {
      ImportLicenses,
      UpdateItems,
      Unknown
    }

    // ------------------------------------------------------------------------
    // Name/purpose: ImportMode property
    // ------------------------------------------------------------------------
    private static Mode ImportMode
    {
      // A missing /mode selects ImportLicenses. The comparison is exact and case-sensitive, so
      // '/mode updateitems' yields Unknown and ProcessCSV stops with an error.
      get
      {
        if (!CmdLine[CmdParam.Mode].IsPresent || CmdLine[CmdParam.Mode].Value == "ImportLicenses")
          return Mode.ImportLicenses;
        if (CmdLine[CmdParam.Mode].IsPresent && CmdLine[CmdParam.Mode].Value == "UpdateItems")
          return Mode.UpdateItems;
        return Mode.Unknown;
      }
    }

    // ------------------------------------------------------------------------
    // Name/purpose: ShowHelp() method
    // ------------------------------------------------------------------------
    private static void ShowHelp()
    {
      // Prints usage text only and changes no counter. It is shown for /help and after every
      // switch error found in Main.
      Console.WriteLine(
  @"
Syntax: ImportLic.exe /input <CSV file> [/conn <connection string>]
        [/server <servername>] [/db <dbname>] 
        [/mode {ImportLicenses | UpdateItems}]
        [/import] [/force] [/headers] 
        [/help]

Parameters:
    /input [CSV file]                    - Input CSV file with licenses & invoices, separated by ;
                                           (more details bellow)
    /headers                             - Input CSV contains column names on the first line 
                                           (the first line will be ignored)
    /conn [conn]                         - MIMEREX Asset database connection string (see note)
    /server [name]                       - SQL server name (with MIMEREX Asset DB present)
    /db [name]                           - MIMEREX Asset database name (on SQL server)
    /mode {ImportLicenses | UpdateItems} - Import mode. There are two modes, each requiring different input files.
                                           ImportLicenses - Only new licenses and items will be created (default mode)
                                           UpdateItems - Creates license items and removes non-existent.
                                           (more details bellow)
    /import                              - Checks CSV and if OK imports data into DB (see note)
    /force                               - Force to import data to DB (if data not OK) (see note)
    /help                                - Show this help

Note:
-----
You can use ""/conn"" switch and specify exact connection string, or just use
simple ""/server"" and ""/db"" switches with correct SQL server and database 
name.

Without ""/import"" switch, only data check will be performed. If you want to 
import data, you must use ""/import"" switch. If you want to import data with
errors, you can use ""/force"" switch (not recommended).


Input CSV file structure for mode ImportLicenses:
-------------------------
License part (requied):
-------------------------------------------------------------------------------
Col. 1: Product - must be exact product name according actual SWLIB library
        Example: 'Microsoft Windows 2000 Professional'
Col. 2: LangId - language ID of the license, can be NULL
        Example: '1029','1051','1033',... (language ID's from DB)
Col. 3: License name - Name of the license, if NULL, product name will be used.
        Example: 'My W2K license'
Col. 4: License count - INT number, requied value, must be set.
        Example: '1','13',...
Col. 5: License type, must be one of these values:
        'per device','per user','per connection','per processor'
Col. 6: License mode - Mode of the license, can be NULL
        Example: 'Assurance','Open',...
Col. 7: Valid from - License is valid from this date, must be in correct date
        format. Example: '15.5.2008'
Col. 8: Valid to - License is valid to this date, can be NULL.
        Example: '15.5.2009'
Col. 9: Upgrade to - License have upgrade/support to this date, can be NULL.
        Example: '15.10.2008'
Col.10: License type - Type of license, must be one of these values:
        'normal','oem','float','multi','CAL'
Col.11: License Activation key - can be NULL.
        Example: 'AK-W2K-123456'
Col.12: License inventory number - can be NULL
        Example: 'IN-W2K-123456'
Col.13: License certificate - can be NULL, if not NULL, document type 
        'Certificate' will be created and assigned to license.
        Example: 'CN-W2K-123456'
Col.14: License request - can be NULL.
        Example: 'REQ-12345'
Col.15: Cost centre - can be NULL.
        Example: 'Cost centre 1'
Col.16: License price - FLOAT number, can be NULL.
        Example: '1564'
Col.17: Product web download address - can be NULL.
        Example: 'http://www.product.com'
Col.18  Bundle license - INT number {0 = No, 1 = Yes}
        Example: '0'
Col.19: License notice - can be NULL.
        Example: 'Old win2k license'
-------------------------------------------------------------------------------
Computer/User part (not requied):
-------------------------------------------------------------------------------
Col.20: Computer/User name - If present, object must exist in DB
        Example: 'MYPC2'
Col.21: Activation key for license item - can be NULL
        Example: 'AK-PC-1234'
Col.22: Cost centre for license item - can be NULL
        Example: 'Cost centre 2'
Col.23: Inventory number for license item - can be NULL
        Example: 'IN-PC-1234'
Col.24: Request for license item - can be NULL
        Example: 'REQ-MYPC-1234'
Col.25: Notice for license item - can be NULL
        Example: 'Notice for MYPC2 WIN2K license'
-------------------------------------------------------------------------------
Ivoice part (not requied):
-------------------------------------------------------------------------------
Col.26: Invoice id. number - If present, license recognition will be based on
        this number too. Example: 'INVOICE-1234'
Col.27: Invoice id. number 2 - can be NULL.
        Example: 'INVOICE-ID2-1234'
Col.28: Date of issuance - must be in correct date format
        Example: '15.8.2007'
Col.29: Attachment path - file or HTTP path (can be relative as path for shared
        documents folder set in Asset settings) Example: 'Invoices\Inv01.doc'
Col.30: Provider - exact provider name from Asset DB, when not found, new 
        provider will be created, can be NULL. Example: 'My provider 1'
Col.31: Invoice notice - can be NULL
        Example: 'Invoice notice'


Input CSV file structure for mode UpdateItems:
-------------------------
Col. 1: UId - License Id in external system, must be set.
        Example: 'POWER_BI_PRO'
Col. 2: LicCount - INT number, license count, can be empty.
        Example: '50'
Col. 3: UserEmail - User e-mail. Licese item will be assigned to user with this e-mail, must be set.
        Example: 'jane.doe@company.example'
Col. 4: UserName - User name. Will be used only if a new user is created, can be empty.
        Example: 'Jane Doe'

Examples:
--------
ImportLic.exe /input ""D:\licences.csv"" /server ""server.\sql"" /db ""mimerex"" /import
ImportLic.exe /input ""D:\licenceItems.csv"" /server ""server.\sql"" /db ""mimerex"" /mode UpdateItems /import

");

    } // ShowHelp

    // ------------------------------------------------------------------------
    // Name/purpose: ShowBanner() method
    // ------------------------------------------------------------------------
    private static void ShowBanner()
    {
      string sVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      sVersion = sVersion.Substring(0, sVersion.LastIndexOf("."));
      Console.WriteLine("MIMEREX Asset Management license & invoice import v{0}\r\nCopyright (c) 2012 Example Software Ltd.\r\n", sVersion);
    } // ShowBanner

    // ------------------------------------------------------------------------
    // Name/purpose: WriteRedLine() method
    // ------------------------------------------------------------------------
    private static void WriteRedLine(string str)
    {
      Console.ForegroundColor = ConsoleColor.Red;
      Console.WriteLine(str);
      // The colour is reset right after the line so that later plain output keeps the console's
      // default colour.
      Console.ResetColor();
      // Every red line counts as an error.
      ngErrors++;
    } // WriteRedLine

    // ------------------------------------------------------------------------
    // Name/purpose: WriteYellowLine() method
    // ------------------------------------------------------------------------
    private static void WriteYellowLine(string str)
    {
      Console.ForegroundColor = ConsoleColor.Yellow;
      Console.WriteLine(str);
      Console.ResetColor();
      // Warnings are counted for the statistics only. The gates before each import pass test
      // ngErrors and never ngWarnings, so warnings never block an import.
      ngWarnings++;
    } // WriteYellowLine

    // ------------------------------------------------------------------------
    // Name/purpose: WriteGreenLine() method
    // ------------------------------------------------------------------------
    private static void WriteGreenLine(string str)
    {
      // Unlike the red and yellow variants, this one changes no counter.
      Console.ForegroundColor = ConsoleColor.DarkGreen;
      Console.WriteLine(str);
      Console.ResetColor();
    } // WriteGreenLine

    // ------------------------------------------------------------------------
    // Name/purpose: StringOrNull() method
    // ------------------------------------------------------------------------
    private static object StringOrNull(string input)
    {
      // An empty CSV field becomes DBNull, so the column is stored as NULL rather than as an empty
      // string. The licence search uses IS NULL for every empty optional field, so a later run
      // over the same data can find the licence again.
      if (input.Length == 0)
        return DBNull.Value;
      return input;
    } // StringOrNull


    // ------------------------------------------------------------------------
    // Name/purpose: IntOrNull() method
    // ------------------------------------------------------------------------
    private static object IntOrNull(string input)
    {
      try
      {
        // Any text int.Parse rejects, including empty text and values beyond the Int32 range,
        // yields DBNull instead of an exception.
        return int.Parse(input);
      }
      catch
      {
        return DBNull.Value;
      }
    } // IntOrNull


    // ------------------------------------------------------------------------
    // Name/purpose: CheckDate() method
    // ------------------------------------------------------------------------
    private static bool CheckDate(string input, bool canbeempty)
    {
      // With canbeempty set, an empty field stands for a missing optional date. Otherwise empty
      // text reaches DateTime.Parse and fails.
      if (canbeempty && input.Length == 0)
        return true;

      try
      {
        // DateTime.Parse uses the current culture, so whether '15.5.2008' is accepted depends on
        // the machine's regional settings. The import pass parses with the same settings, so any
        // value accepted here also parses there.
        DateTime.Parse(input);
      }
      catch
      {
        return false;
      }
      return true;
    } // CheckDate


    // ------------------------------------------------------------------------
    // Name/purpose: CheckInt() method
    // ------------------------------------------------------------------------
    private static bool CheckInt(string inp)
    {
      // Empty text is rejected up front. int.Parse accepts a leading sign and surrounding white
      // space and rejects fractions and values beyond Int32: '-3' passes, while '2.5' and
      // '3000000000' fail.
      if (inp.Length == 0)
        return false;

      try
      {
        int.Parse(inp);
      }
      catch
      {
        return false;
      }
      return true;
    } // CheckInt


    // ------------------------------------------------------------------------
    // Name/purpose: CheckFloat() method
    // ------------------------------------------------------------------------
    private static bool CheckFloat(string inp)
    {
      if (inp.Length == 0)
        return false;

      try
      {
        // float.Parse follows the current culture's decimal separator, so whether '1,5' or '1.5'
        // is the accepted form depends on the machine.
        float.Parse(inp);
      }
      catch
      {
        return false;
      }
      return true;
    } // CheckFloat

    // ------------------------------------------------------------------------
    // Name/purpose: CheckBundle() method
    // ------------------------------------------------------------------------
    private static bool CheckBundle(string inp)
    {
      try
      {
        // Only values that parse to 0 or 1 pass, for example '1' or ' 0'; '2' and '-1' fail.
        // CheckInt runs first, so text that is not a number never reaches the int.Parse calls.
        if (!CheckInt(inp) || int.Parse(inp) > 1 || int.Parse(inp) < 0)
        {
          return false;
        }
      }
      catch
      {
        return false;
      }      
      return true;
    } // CheckBundle

    // ------------------------------------------------------------------------
    // Name/purpose: IgnoreLine() method
    // ------------------------------------------------------------------------
    private static void IgnoreLine(int nLine)
    {
      // A row that fails several checks is recorded and counted once. If row 7 has three bad
      // columns, it gets one list entry and raises ngLicSkipped by one, while ngErrors rises three
      // times through WriteRedLine.
      if (!lstIgnoredLines.Contains(nLine))
      {
        lstIgnoredLines.Add(nLine);
        ngLicSkipped++;
      }
    } // IgnoreLine

    // ------------------------------------------------------------------------
    // Name/purpose: IgnoredLine() method
    // ------------------------------------------------------------------------
    private static bool IgnoredLine(int nLine)
    {
      // The numbers stored here are the 1-based row counts of the check pass, header included. The
      // import pass must number rows the same way for this lookup to hit the right rows.
      if (lstIgnoredLines.Contains(nLine))
        return true;
      return false;
    } // IgnoredLine

    // ------------------------------------------------------------------------
    // Name/purpose: ShowStatisticsForImportLicenses() method
    // ------------------------------------------------------------------------
    private static void ShowStatisticsForImportLicenses()
    {
      // Each counter is right-aligned in three characters. The closing colour is set to grey
      // explicitly instead of calling ResetColor.
      Console.WriteLine("----------------------------------------------------");
      Console.ForegroundColor = ConsoleColor.DarkGreen;
      Console.WriteLine(string.Format("   Licenses imported: {0,3}", ngLicImported));
      Console.ForegroundColor = ConsoleColor.Red;
      Console.WriteLine(string.Format("   Licenses skipped : {0,3}", ngLicSkipped));
      Console.WriteLine(string.Format("   Errors           : {0,3}", ngErrors));
      Console.ForegroundColor = ConsoleColor.Yellow;
      Console.WriteLine(string.Format("   Warnings         : {0,3}", ngWarnings));
      Console.ForegroundColor = ConsoleColor.Gray;
      Console.WriteLine("----------------------------------------------------");
    } // ShowStatisticsForImportLicenses

    // ------------------------------------------------------------------------
    // Name/purpose: ShowStatisticsForUpdateItems() method
    // ------------------------------------------------------------------------
    private static void ShowStatisticsForUpdateItems()
    {
      // In this mode ngLicSkipped counts rows recorded by IgnoreLine, which is why the label says
      // items rather than licences.
      Console.WriteLine("----------------------------------------------------");
      Console.ForegroundColor = ConsoleColor.DarkGreen;
      Console.WriteLine(string.Format("   Licenses assigned: {0,3}", ngLicAssigned));
      Console.WriteLine(string.Format("   Licenses released: {0,3}", ngLicReleased));
      Console.ForegroundColor = ConsoleColor.Yellow;
      Console.WriteLine(string.Format("   Items skipped    : {0,3}", ngLicSkipped));
      Console.WriteLine(string.Format("   Warnings         : {0,3}", ngWarnings));
      Console.ForegroundColor = ConsoleColor.Red;
      Console.WriteLine(string.Format("   Errors           : {0,3}", ngErrors));
      Console.ForegroundColor = ConsoleColor.Gray;
      Console.WriteLine("----------------------------------------------------");
    } // ShowStatisticsForUpdateItems

    // ------------------------------------------------------------------------
    // Name/purpose: StringToLicType() method
    // ------------------------------------------------------------------------
    private static LicType StringToLicType(string sLicType)
    {
      // Case is ignored but spaces are not, so 'OEM' and 'oem' both map to OEM while ' OEM' yields
      // Err. The check pass and the import pass both call this method, so they read a row's type
      // the same way.
      if (sLicType.ToLower() == "normal")
      {
        return LicType.Normal;
      }
      if (sLicType.ToLower() == "oem")
      {
        return LicType.OEM;
      }
      if (sLicType.ToLower() == "float")
      {
        return LicType.Float;
      }
      if (sLicType.ToLower() == "multi")
      {
        return LicType.Multi;
      }
      if (sLicType.ToLower() == "cal")
      {
        return LicType.CAL;
      }
      return LicType.Err;
    } // StringToLicType

    // ------------------------------------------------------------------------
    // Name/purpose: GetLicMode() method
    // ------------------------------------------------------------------------
    private static LicMode GetLicMode(string cal)
    {
      // Case is ignored but spaces must match exactly: 'Per User' maps to PerUser (2), while 'per
      // user' with two spaces yields Err.
      if (cal.ToLower() == "per device")
      {
        return LicMode.PerDevice;
      }
      if (cal.ToLower() == "per user")
      {
        return LicMode.PerUser;
      }
      if (cal.ToLower() == "per connection")
      {
        return LicMode.PerConnection;
      }
      if (cal.ToLower() == "per processor")
      {
        return LicMode.PerProcessor;
      }
      if (cal.ToLower() == "per core")
      {
        return LicMode.PerCore;
      }
      return LicMode.Err;
    } // GetLicMode

    // ------------------------------------------------------------------------
    // Name/purpose: WriteRetreat() method
    // ------------------------------------------------------------------------
    private static void WriteRetreat(string str)
    {
      // Draws a progress text in place. After the write the cursor returns to its starting column,
      // so the next call overwrites the text. Padding with spaces erases what is left of a longer
      // previous text: after 'Line: 100' (9 characters), a call with 'Line: 90' appends one space.
      string retStr;
      if (str.Length < nLastRetStrLen)
        retStr = str + new string(' ', nLastRetStrLen-str.Length); 
      else 
        retStr = str;
      int x = Console.CursorLeft;
      Console.Write(retStr);
      Console.CursorLeft = x;
      // The unpadded length is stored, because that is what the next call has to cover.
      nLastRetStrLen = str.Length;
    } // WriteRetreat

    // ------------------------------------------------------------------------
    // Name/purpose: WriteRetreatFinish() method
    // ------------------------------------------------------------------------
    private static void WriteRetreatFinish(string str)
    {
      // Writes a last text over the progress text with the same padding, then ends the line. The
      // stored length is reset to 0 so the next progress text does not pad against the finished
      // line.
      string retStr;
      if (str.Length < nLastRetStrLen)
        retStr = str + new string(' ', nLastRetStrLen - str.Length);
      else
        retStr = str;
      Console.WriteLine(retStr);
      nLastRetStrLen = 0;
    } // WriteRetreatFinish

    // ------------------------------------------------------------------------
    // Name/purpose: Main() method
    // ------------------------------------------------------------------------
    static int Main(string[] args)
    {
      // Returns 0 for success or /help and 1 for any failure. The steps run in this order and each
      // failing step returns at once, so the CSV file is opened only after the switches and the
      // database have passed their checks.
      ShowBanner();
      // Parse input parameters
      try
      {
        CmdLine.Parse(args);
      }
      catch (Exception ex)
      {
        // The parse error is printed in red, which also counts it as an error, before the help
        // text.
        WriteRedLine(ex.Message);
        ShowHelp();
        return 1;
      }

      // /? or /help switch   
      if (CmdLine[CmdParam.Help].IsPresent)
      {
        ShowHelp();
        return 0;
      }

      // Check if all parameters are present
      foreach (CmdParam cp in new CmdParam[] { CmdParam.Input, CmdParam.Conn })
        if (!CmdLine[cp].IsPresent)
        {
          // /conn counts as present when both /server and /db are given, which is the fallback
          // ConnectionString builds. /input has no alternative and is always required.
          if (cp == CmdParam.Conn && CmdLine[CmdParam.Server].IsPresent && CmdLine[CmdParam.Db].IsPresent)
            continue;
          WriteRedLine(string.Format("Error: Missing parameter '{0}'", CmdLine[cp].Name));
          ShowHelp();
          return 1;
        }

      // Checks switches values
      foreach (CmdParam cp in new CmdParam[] { CmdParam.Db, CmdParam.Input, CmdParam.Server, CmdParam.Conn })
        if (CmdLine[cp].IsPresent && CmdLine[cp].Value == null)
        {
          // A switch that is present but has a null value is rejected here, before a missing file
          // name or database name can reach a later step.
          WriteRedLine(string.Format("Error: Parameter '{0}' needs value", CmdLine[cp].Name));
          ShowHelp();
          return 1;
        }

      // Check SQL connection and database
      try
      {
        // Db.ConString is set here, before the check pass of ImportLicenses calls Db.GetUserNodeId
        // and Db.GetComputerNodeId.
        Db.ConString = ConnectionString;
        using (SqlConnection conn = new SqlConnection(ConnectionString))
        {
          // This connection only proves that the database can be opened and has a supported
          // version. It is disposed at the end of the block, and ProcessCSV opens its own
          // connection.
          conn.Open();

          string db_version_check;
          // On failure, CheckDbVersion fills db_version_check with the message that is printed.
          if (!MimerexDbVersion.CheckDbVersion(conn, out db_version_check)) {
            WriteRedLine(db_version_check);
            return 1;
          }
        }
      }
      catch (Exception ex)
      {
        // Any failure here, such as a malformed connection string or an unreachable server, prints
        // the full exception and returns 1.
        WriteRedLine(ex.ToString());
        return 1;
      }
      // The call sits outside the try block above, so exceptions thrown inside ProcessCSV are not
      // handled by it.
      return ProcessCSV();

    } // Main

    // ------------------------------------------------------------------------
    // Name/purpose: ProcessCSV() method
    // ------------------------------------------------------------------------
    private static int ProcessCSV()
    {
      // Only IOException and CSVReaderException are handled here. SQL errors and other exceptions
      // that the mode methods do not catch themselves go up to Main, which does not catch them
      // either.
      try
      {
        // Open the CSV file and the SQL connection
        using (CSVReader csv = new CSVReader(CmdLine[CmdParam.Input].Value, Encoding.Default))
        {
          // Encoding.Default is the system's default encoding: the ANSI code page on .NET
          // Framework and UTF-8 on .NET Core and later, so the file must be written in it. The
          // reader and this connection are disposed when the mode method returns.
          using (SqlConnection conn = new SqlConnection(ConnectionString))
          {
            conn.Open();
            // ImportMode is read only here. Each mode method then runs both the check pass and the
            // import pass for its own file format.
            switch (ImportMode)
            {
              case Mode.ImportLicenses:
                return ImportLicenses(conn, csv);
              case Mode.UpdateItems:
                return UpdateItems(conn, csv);
              default:
                WriteRedLine("Uknown mode.");
                return 1;
            }
          }
        } // csv reader & sqlconnection 

      }
      catch (Exception ex) when (ex is IOException || ex is CSVReaderException)
      {
        // ex.ToString() adds the exception type and stack trace to the message.
        WriteRedLine(string.Format("Can't read file '{0}': {1}", CmdLine[CmdParam.Input].Value, ex.ToString()));
        return 1;
      }
    }

    /// <summary>
    /// Import licenses and items from CSV file into DB
    /// </summary>
    /// <returns></returns>
    private static int ImportLicenses(SqlConnection conn, CSVReader csv)
    {
          // Name-to-id caches keyed by lower-cased CSV text. The check pass adds only names that
          // resolve to exactly one object. The import pass reads these caches instead of querying
          // again, so a name that resolves is looked up in the database once per run.
          Dictionary<string, int> dicProducts = new Dictionary<string, int>();
          Dictionary<string, int> dicComputers = new Dictionary<string, int>();
          Dictionary<string, int> dicUsers = new Dictionary<string, int>();
          Dictionary<string, int> dicLanguages = new Dictionary<string, int>();
          Dictionary<string, int> dicOrganizations = new Dictionary<string, int>();
          string[] line;
          // nRow is the 1-based row number used in every message and in the ignored-row list.
          int nRow = 0;
      // Check CSV data integrity
      try
          {
            // The check pass opens no transaction and issues only SELECT statements of its own. It
            // reports problems and records bad rows through IgnoreLine.
            Console.WriteLine("\x10 Checking CSV data integrity...");

            // Headers exists, ignore header line
            if (CmdLine[CmdParam.Headers].IsPresent)
            {
              // The header counts as row 1, so data rows get the same numbers here as in the
              // import pass, which reads the header as row 1 and skips it.
              nRow++;
              if ((line = csv.GetCSVLine()) == null)
              {
                WriteRedLine(string.Format(" L:{0,3}     : Header line not found (first line not exist in CSV)", 0));
                return 1;
              }
            }

            // Main CSV check/read loop
            while ((line = csv.GetCSVLine()) != null)
            {
              // Empty rows also advance nRow, keeping the numbering aligned with the import pass,
              // which counts them too. Progress is redrawn at rows 10, 20, 30 and so on.
              nRow++;
              if (nRow % 10 == 0)
                WriteRetreat(string.Format("Line: {0}", nRow));

              // Empty line, skip
              if (line.Length == 0) continue;

              // A short row is recorded and none of its columns is read, since indexing past its
              // length would throw.
              if (line.Length < ncMinCols)
              {
                 WriteRedLine(string.Format(" L:{0,3}     : Low number of columns ({1} < {2})", nRow, line.Length, ncMinCols));
                 IgnoreLine(nRow);
              }
              else
              {
                // --------------------------------------------
                // Process PRODUCT - Col.0

                // procuct name exists?
                int prodInDb = 0;
                // Only product names that resolve are cached. Each row with an unknown or
                // ambiguous product therefore queries again and reports its own error.
                if (!dicProducts.TryGetValue(line[(int)ColDefImpLic.LicProduct].ToLower(), out prodInDb))
                {
                  SqlCommand cmd_prod = new SqlCommand("select intProductId from vProduct where bolValid=1 and lower(txtProductName)=lower(@product)", conn);
                  // Both sides are lower-cased, so the product column matches regardless of case,
                  // but spaces must match exactly.
                  cmd_prod.Parameters.Add("@product", System.Data.SqlDbType.NVarChar, 255).Value = line[(int)ColDefImpLic.LicProduct].ToLower();
                  using (SqlDataReader rd = cmd_prod.ExecuteReader())
                  {
                    if (rd.Read())
                      prodInDb = (rd["intProductId"] as int?) ?? 0;
                    // A second row means the name is ambiguous. It is treated like a missing
                    // product, so only a single valid product is accepted.
                    if (rd.Read())
                      prodInDb = 0;
                  }

                  if (prodInDb == 0) // no product or more than one with same name
                  {
                    WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Unknown or multiple product '{2}'", nRow, (int)ColDefImpLic.LicProduct, line[(int)ColDefImpLic.LicProduct]));
                    IgnoreLine(nRow);
                  }
                  else
                  {
                    if(!dicProducts.ContainsKey(line[(int)ColDefImpLic.LicProduct].ToLower()))
                      dicProducts.Add(line[(int)ColDefImpLic.LicProduct].ToLower(), prodInDb);
                  }
                }
                // ---------------------------------------------
                // Process LIC. COUNT - Col.2
                int count = -1;
                // count stays -1 when the value is rejected. That keeps the Multi warning below
                // from firing on a row whose count is already wrong.
                if (!CheckInt(line[(int)ColDefImpLic.LicCount]) || int.Parse(line[(int)ColDefImpLic.LicCount]) < 0)
                {
                  WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Lic count '{2}' is not allowed (must be int, >= 0)",
                                             nRow, (int)ColDefImpLic.LicCount, line[(int)ColDefImpLic.LicCount]));
                  IgnoreLine(nRow);
                }
                else
                  count = int.Parse(line[(int)ColDefImpLic.LicCount]);


                // ---------------------------------------------
                // Process LIC. VALID FROM - Col.4
                if (!CheckDate(line[(int)ColDefImpLic.LicValidFrom], false))
                {
                  // An empty valid-from date is rejected, unlike the two dates checked next,
                  // because the import pass parses it without checking for empty text.
                  WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Bad date format or null '{2}'",
                                             nRow, (int)ColDefImpLic.LicValidFrom, line[(int)ColDefImpLic.LicValidFrom]));
                  IgnoreLine(nRow);
                }


                // ---------------------------------------------
                // Process LIC. VALID TO - Col.5
                if (!CheckDate(line[(int)ColDefImpLic.LicValidTo], true))
                {
                  WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Bad date format '{2}'",
                                             nRow, (int)ColDefImpLic.LicValidTo, line[(int)ColDefImpLic.LicValidTo]));
                  IgnoreLine(nRow);
                }

                // ---------------------------------------------
                // Process LIC. UPGRADE TO - Col.6
                if (!CheckDate(line[(int)ColDefImpLic.LicUpgTo], true))
                {
                  WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Bad date format '{2}'",
                                             nRow, (int)ColDefImpLic.LicUpgTo, line[(int)ColDefImpLic.LicUpgTo]));
                  IgnoreLine(nRow);
                }

                // ---------------------------------------------
                // Process DOC. DATE - Col.22
                if (line.Length > (int)ColDefImpLic.DocNo && line[(int)ColDefImpLic.DocNo].Length > 0)
                {
                  // DocNo is column 20 and DocDate is column 22. A row with 21 or 22 columns has a
                  // document number but no date column and is rejected. From 23 columns on, the
                  // date itself must parse and may not be empty.
                  if (line.Length > (int)ColDefImpLic.DocNo && line.Length <= (int)ColDefImpLic.DocDate)
                  {
                    WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Low number of columns (DOC date not found)", nRow, (int)ColDefImpLic.DocDate));
                    IgnoreLine(nRow);
                  }
                  else
                    if (line.Length > (int)ColDefImpLic.DocDate)
                    {
                      if (!CheckDate(line[(int)ColDefImpLic.DocDate], false))
                      {
                        WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Bad date format or null '{2}'",
                                                    nRow, (int)ColDefImpLic.DocDate, line[(int)ColDefImpLic.DocDate]));
                        IgnoreLine(nRow);
                      }
                    }

                }

                // ---------------------------------------------
                // Process LIC. TYPE - Col.7
                LicType licType = StringToLicType(line[(int)ColDefImpLic.LicType]);
                // The message echoes the raw column, so trailing spaces show up between the
                // quotes.
                if (licType == LicType.Err)
                {
                  WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Unknown license type '{2}' (must be: Normal,Multi,Float,OEM,CAL)",
                                             nRow, (int)ColDefImpLic.LicType, line[(int)ColDefImpLic.LicType]));
                  IgnoreLine(nRow);
                }

                // ---------------------------------------------
                // Process LIC. MODE - Col.3
                LicMode licMode = GetLicMode(line[(int)ColDefImpLic.LicCAL]);
                if (licMode == LicMode.Err)
                {
                  WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Unknown license kind '{2}' (must be: \"per [device,user,connection,processor]\")",
                                             nRow, (int)ColDefImpLic.LicCAL, line[(int)ColDefImpLic.LicCAL]));
                  IgnoreLine(nRow);
                }

                // This is only a warning and the row stays importable. Type 'multi' with count 5
                // warns; with count 0 or 1 it does not.
                if (count > 1 && licType == LicType.Multi)
                {
                  WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: When license type is '{2}', license count should be 1",
                    nRow, (int)ColDefImpLic.LicType, line[(int)ColDefImpLic.LicType]));
                }

                // Both values come from the row itself. Each is valid on its own, but together
                // they make the row ignored.
                if(licType == LicType.OEM && licMode == LicMode.PerUser)
                {
                  WriteRedLine(string.Format(" L:{0,3},C:{1,2}: 'per user' license can't be 'OEM'", nRow, (int)ColDefImpLic.LicType));
                  IgnoreLine(nRow);
                }

                // --------------------------------------------
                // Process Lic. organization - Col.12
                int org = 0;
                // An empty organization column skips the lookup and the licence gets no
                // organization. A non-empty one must name exactly one active organization,
                // ignoring case.
                if (line[(int)ColDefImpLic.LicOrganization].Length > 0 && !dicOrganizations.TryGetValue(line[(int)ColDefImpLic.LicOrganization].ToLower(), out org))
                {
                  SqlCommand findOrg = new SqlCommand(@"
                                        select 
	                                        n.intNodeId
                                        from 
	                                        vPropertyKind pk
	                                        inner join vNodeClass n on n.intNodeId = pk.lintNodeId
	                                        inner join tblKind k on k.intKindId = pk.lintKindId
                                        where 
	                                        k.intKindCode = 48 -- vlastnost Název organizace
	                                        and n.lintClassId = 51 -- objekt typu Organizace
	                                        and n.IsActive = 1
	                                        and lower(pk.txtValue ) = lower(@org)", conn);
                  findOrg.Parameters.AddWithValue("@org", line[(int)ColDefImpLic.LicOrganization]);
                  using (SqlDataReader rd = findOrg.ExecuteReader())
                  {
                    if (rd.Read())
                      org = (rd["intNodeId"] as int?) ?? 0;
                    // A second row means several organizations share the name, which is treated
                    // like an unknown one.
                    if (rd.Read())
                      org = 0;
                  }

                  if (org == 0)
                  {
                    WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Unknown or ambiguous organization '{2}'",
                                               nRow, (int)ColDefImpLic.LicOrganization, line[(int)ColDefImpLic.LicOrganization]));
                    IgnoreLine(nRow);
                  }
                  else
                  {
                    if (!dicOrganizations.ContainsKey(line[(int)ColDefImpLic.LicOrganization].ToLower()))
                      dicOrganizations.Add(line[(int)ColDefImpLic.LicOrganization].ToLower(), org);
                  }
                }
                // --------------------------------------------
                // Process PC name - Col.14
                // --------------------------------------------
                if (line.Length > (int)ColDefImpLic.ItmPcUser && line[(int)ColDefImpLic.ItmPcUser].Length > 0)
                {
                  string sObjName = line[(int)ColDefImpLic.ItmPcUser].ToLower();
                  // process PerUser
                  if (licMode == LicMode.PerUser)
                  {
                    int userInDb = 0;
                    if (!dicUsers.TryGetValue(sObjName, out userInDb))
                    {
                      userInDb = Db.GetUserNodeId(sObjName);
                      // The Db helper's result is taken as failure when it is 0 or less, which the
                      // message reports as not found or several matches.
                      if (userInDb <= 0)
                      {
                        WriteRedLine(string.Format(" L:{0,3},C:{1,2}: User '{2}' not found (or multiple) in DB", nRow, (int)ColDefImpLic.ItmPcUser, line[(int)ColDefImpLic.ItmPcUser]));
                        IgnoreLine(nRow);
                      }
                      else
                      {
                        // Cached under the lower-cased name. The import pass looks the same key up
                        // in this dictionary or in the computer dictionary, depending on the
                        // licensing model.
                        dicUsers.Add(sObjName, userInDb);
                      }
                    }
                  }
                  else
                  {
                    int compInDb = 0;
                    if (!dicComputers.TryGetValue(sObjName, out compInDb))
                    {
                      compInDb = Db.GetComputerNodeId(sObjName);
                      if (compInDb <= 0)
                      {
                        WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Computer '{2}' not found (or multiple) in DB", nRow, (int)ColDefImpLic.ItmPcUser, line[(int)ColDefImpLic.ItmPcUser]));
                        IgnoreLine(nRow);
                      }
                      else
                      {
                        dicComputers.Add(sObjName, compInDb);
                      }
                    }
                  }
                }
                else    // PC item name left empty
                {
                  // The raw column is compared here rather than licType. A missing item on an OEM
                  // licence only warns, and the row can still be imported.
                  if (line[(int)ColDefImpLic.LicType].ToLower() == "oem")
                    WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: OEM license should have PC item defined", nRow, (int)ColDefImpLic.LicType));
                }
              } // enough cols
            } // while line != null

          }
          catch (SqlException ex)
          {
            // A SQL error during the check stops the mode before any write and shows the
            // statistics gathered so far.
            WriteRedLine(ex.ToString());
            ShowStatisticsForImportLicenses();
            return 1;
          }

          // print check results
          WriteCheckResults();

          // Gate for the import pass: it runs only with /import, and then only if no error was
          // counted or /force is given. With 2 errors, '/import' stops here, while '/import
          // /force' runs the import and still skips every row the check recorded.
          if ((ngErrors != 0 && !CmdLine[CmdParam.ForceImport].IsPresent) || !CmdLine[CmdParam.Import].IsPresent)
          {
            ShowStatisticsForImportLicenses();
            Console.WriteLine("NOTE: If you want to import data, use /import switch or /force if necessary");
            return 1; // errors occured
          }

          // ---------------------------------------
          // Start import into DB
          // ---------------------------------------
          WriteStartImport();

          // The same file is read a second time. nRow restarts at 0 so rows get the same numbers
          // as in the check pass.
          csv.SeekToBegin();
          nRow = 0;
      // One transaction covers the whole import. A failure without /force rolls back every row
      // written so far, and only the final Commit makes the new rows visible.
      SqlTransaction conTran = conn.BeginTransaction();
          try
          {
            // main csv loop
            while ((line = csv.GetCSVLine()) != null)
            {
              // Unlike the check pass, this pass reads the header as row 1 and skips it. Rows
              // recorded by the check are skipped even under /force, so /force never imports a row
              // that failed a check; it only lets the other rows through.
              nRow++;
              if (nRow % 10 == 0)
                WriteRetreat(string.Format("Line: {0}", nRow));

              // Empty line, skip
              if (line.Length == 0) continue;

              // Skip header line
              if (nRow == 1 && CmdLine[CmdParam.Headers].IsPresent) continue;

              // skiping bad lines
              if (IgnoredLine(nRow)) continue;

              // The item and document columns may be missing at the end of a line: they read as empty.
              if (line.Length < (int)ColDefImpLic.ColCount)
                line = line.Concat(Enumerable.Repeat("", (int)ColDefImpLic.ColCount - line.Length)).ToArray();

              SqlCommand cmd = new SqlCommand();
              cmd.Transaction = conTran;
              int lichist_id = 0;
              string cmdtext;
              object dback;


              // ---------------------------------------------
              // Gather all data into vars
              string prodname = line[(int)ColDefImpLic.LicProduct];
              string licname = line[(int)ColDefImpLic.LicName];
              // These parses repeat what the check pass validated, so they do not throw for rows
              // that reach this point.
              int lic_count = int.Parse(line[(int)ColDefImpLic.LicCount]);
              LicMode lic_mode = GetLicMode(line[(int)ColDefImpLic.LicCAL]);
              DateTime valid_from = DateTime.Parse(line[(int)ColDefImpLic.LicValidFrom]);
              DateTime valid_to = DateTime.MinValue;
              if (line[(int)ColDefImpLic.LicValidTo].Length > 0)
                valid_to = DateTime.Parse(line[(int)ColDefImpLic.LicValidTo]);
              DateTime lic_upgTo = DateTime.MinValue;
              if (line[(int)ColDefImpLic.LicUpgTo].Length > 0)
                lic_upgTo = DateTime.Parse(line[(int)ColDefImpLic.LicUpgTo]);
              LicType lictype = StringToLicType(line[(int)ColDefImpLic.LicType]);
              string actkey = line[(int)ColDefImpLic.LicAK];
              string invno = line[(int)ColDefImpLic.LicIN];
              string certno = line[(int)ColDefImpLic.LicCertNo];
              string costcentre = line[(int)ColDefImpLic.LicCostCentre];
              // -1 means the row names no organization. It selects the IS NULL condition in the
              // search and a NULL column in the insert.
              int licOrg = -1;
              if (line[(int)ColDefImpLic.LicOrganization].Length > 0)
                dicOrganizations.TryGetValue(line[(int)ColDefImpLic.LicOrganization].ToLower(), out licOrg);
              string licnote = line[(int)ColDefImpLic.LicNote];
              string pc_user = "";
              string itm_ak = "";
              string itm_in = "";
              string itm_req = "";
              string itm_cost = "";
              string itm_note = "";

              if (line.Length > (int)ColDefImpLic.ItmPcUser)
              {
                pc_user     = line[(int)ColDefImpLic.ItmPcUser];
                itm_ak      = line[(int)ColDefImpLic.ItmAK];
                itm_in      = line[(int)ColDefImpLic.ItmIN];
                itm_req     = line[(int)ColDefImpLic.ItmReq];
                itm_cost    = line[(int)ColDefImpLic.ItmCostCentre];
                itm_note    = line[(int)ColDefImpLic.ItmNote];
              }               
              string invoice_no = "";
              string invoice_CN = "";
              string invoice_nt = "";
              string invoice_ap = "";
              string invoice_reseller = "";
              DateTime invoice_dc = DateTime.MinValue;
              // Document fields are read only when a document number is given. Otherwise
              // invoice_no stays empty and the invoice step is skipped.
              if (line.Length > (int)ColDefImpLic.DocNo && line[(int)ColDefImpLic.DocNo].Length > 0)
              {
                invoice_no        = line[(int)ColDefImpLic.DocNo];
                invoice_CN        = line[(int)ColDefImpLic.DocNo2];
                if (line[(int)ColDefImpLic.DocDate].Length > 0)
                  invoice_dc      = DateTime.Parse(line[(int)ColDefImpLic.DocDate]);
                invoice_ap        = line[(int)ColDefImpLic.DocAttachment];
                invoice_nt        = line[(int)ColDefImpLic.DocNote];
                invoice_reseller  = line[(int)ColDefImpLic.DocReseller];
              }
              // ---------------------------------------------
              // 1. if not null, check if lic exist (based on all parameters) -> lichist_id != 0
              cmdtext = @"
SELECT intLicHistId FROM tblLicHist AS lh
    left join ( 
		select lhd.LicHistId, d.IdNumber 
		from LicHistDocument lhd
			JOIN tblDocument d ON d.id=lhd.AMDocumentId AND d.lintDocumentKindId=1 
	) di on di.LicHistId=lh.intLicHistId
	left join ( 
		select lhd.LicHistId, d.IdNumber 
		from LicHistDocument lhd
			JOIN tblDocument d ON d.id=lhd.AMDocumentId AND d.lintDocumentKindId=4 
	) dc on dc.LicHistId=lh.intLicHistId
WHERE lh.lintProductId=@productId
    AND dteDate = @dtesince
    AND LicTypeId = @LicType
    AND LicKindId = @lickind
    AND LicenseCount = @count
    AND InvalidatedDate IS NULL
";

              // The search matches a licence that is not invalidated on product, valid-from date,
              // type, model and count, plus one appended condition per optional field. The two
              // left joins attach the number of a linked kind-1 document, the kind the invoice
              // insert creates, and of a linked kind-4 document, the kind the certificate insert
              // creates, so both numbers can be compared.
              cmd = new SqlCommand("", conn, conTran);
              cmd.Parameters.Clear();

              // Get ProductId
              int productId = 0;
              // Without /force a missing product rolls back the whole import. With /force the row
              // is counted as skipped and nothing else is done for it.
              if (!dicProducts.TryGetValue(prodname.ToLower(), out productId))
              {
                WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Unknown or multiple product '{2}'", nRow, (int)ColDefImpLic.LicProduct, prodname));
                if (CmdLine[CmdParam.ForceImport].IsPresent)
                {
                  ngLicSkipped++;
                }
                else
                {
                  ngLicImported = 0;
                  conTran.Rollback();
                  ShowStatisticsForImportLicenses();
                  return 1;
                }
              }
              else
              {
                cmd.Parameters.Add("@productId", System.Data.SqlDbType.Int).Value = productId;
                // ToUniversalTime treats the parsed date as local time, so in a zone one hour
                // ahead of UTC '15.5.2008' is sent as 14.5.2008 23:00. The insert converts its
                // dates the same way, so a licence created by an earlier run matches here on the
                // next run.
                cmd.Parameters.Add("@dtesince", System.Data.SqlDbType.DateTime).Value = valid_from.ToUniversalTime();
                cmd.Parameters.Add("lickind", System.Data.SqlDbType.Int).Value = (int)lic_mode;
                cmd.Parameters.Add("count", System.Data.SqlDbType.Int).Value = lic_count;
                // The CSV type is translated to the EnumTransType value stored in LicTypeId. The
                // same switch appears again before the insert.
                switch (lictype)
                {
                  case LicType.Normal:
                    cmd.Parameters.Add("@LicType", System.Data.SqlDbType.Int).Value = (int)EnumTransType.Normal;
                    break;
                  case LicType.Float:
                    cmd.Parameters.Add("@LicType", System.Data.SqlDbType.Int).Value = (int)EnumTransType.Float;
                    break;
                  case LicType.Multi:
                    cmd.Parameters.Add("@LicType", System.Data.SqlDbType.Int).Value = (int)EnumTransType.Multi;
                    break;
                  case LicType.OEM:
                    cmd.Parameters.Add("@LicType", System.Data.SqlDbType.Int).Value = (int)EnumTransType.OEM;
                    break;
                  case LicType.CAL:
                    cmd.Parameters.Add("@LicType", System.Data.SqlDbType.Int).Value = (int)EnumTransType.CAL;
                    break;

                  case LicType.Err:
                  default:
                    WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Unknown license type '{2}' (must be: Normal,Multi,Float,OEM,CAL)", 
                                               nRow, (int)ColDefImpLic.LicType, line[(int)ColDefImpLic.LicType]));
                    if (CmdLine[CmdParam.ForceImport].IsPresent)
                    {
                      ngLicSkipped++;
                      // In C#, continue inside a switch continues the enclosing while loop, so the
                      // row is abandoned and the next row is read.
                      continue;
                    }
                    ngLicImported = 0;
                    conTran.Rollback();
                    ShowStatisticsForImportLicenses();
                    return 1;
                }
                // Org id 
                if (licOrg != -1)
                {
                  cmdtext += "AND OrganizationNodeId = @organizationId\n";
                  cmd.Parameters.Add("@organizationId", System.Data.SqlDbType.Int).Value = licOrg;
                }
                else
                {
                  cmdtext += "AND OrganizationNodeId IS NULL\n";
                }
                // DateTime.MinValue (year 1) stands for "no date". A year greater than 1 therefore
                // means the column was filled in the CSV.
                if (valid_to.Year > 1)
                {
                  cmdtext += "AND dteDateExpire = @dteuntil\n";
                  cmd.Parameters.Add("@dteuntil", System.Data.SqlDbType.DateTime).Value = valid_to.ToUniversalTime();
                }
                else
                {
                  cmdtext += "AND dteDateExpire IS NULL\n";
                }
                if (lic_upgTo.Year > 1)
                {
                  cmdtext += "AND dteUpgradeTo = @dteupg\n";
                  cmd.Parameters.Add("@dteupg", System.Data.SqlDbType.DateTime).Value = lic_upgTo.ToUniversalTime();
                }
                else
                {
                  cmdtext += "AND dteUpgradeTo IS NULL\n";
                }
                if (costcentre.Length > 0)
                {
                  cmdtext += "AND lower(txtDepartment) = LOWER(@dep)\n";
                  cmd.Parameters.Add("@dep", System.Data.SqlDbType.NVarChar, 255).Value = costcentre.ToLower();
                }
                else
                {
                  cmdtext += "AND txtDepartment IS NULL\n";
                }
                if (actkey.Length > 0)
                {
                  cmdtext += "AND lower(txtActivationKey) = LOWER(@licsn)\n";
                  cmd.Parameters.Add("@licsn", System.Data.SqlDbType.NVarChar, 255).Value = actkey.ToLower();
                }
                else
                {
                  cmdtext += "AND txtActivationKey IS NULL\n";
                }
                if (invno.Length > 0)
                {
                  cmdtext += "AND lower(txtInventoryNum) = LOWER(@licin)\n";
                  cmd.Parameters.Add("@licin", System.Data.SqlDbType.NVarChar, 255).Value = invno.ToLower();
                }
                else
                {
                  cmdtext += "AND txtInventoryNum IS NULL\n";
                }
                // This condition uses the certificate join dc, and the invoice condition below
                // uses di.
                if (certno.Length > 0)
                {
                  cmdtext += "AND LOWER(dc.IdNumber) = LOWER(@liccert)\n";
                  cmd.Parameters.Add("@liccert", System.Data.SqlDbType.NVarChar, 255).Value = certno.ToLower();
                }
                else
                {
                  cmdtext += "AND dc.IdNumber IS NULL\n";
                }
                if (invoice_no.Length > 0)
                {
                  cmdtext += "AND lower(di.IdNumber) = LOWER(@docno)\n";
                  cmd.Parameters.Add("@docno", System.Data.SqlDbType.NVarChar, 255).Value = invoice_no.ToLower();
                }
                else
                {
                  cmdtext += "AND di.IdNumber IS NULL\n";
                }


                // Check if license already exist
                cmd.CommandText = "select count(*) from (" + cmdtext + ") as x";
                dback = cmd.ExecuteScalar();
                if (int.Parse(dback.ToString()) > 1)
                {
                  if (CmdLine[CmdParam.ForceImport].IsPresent)
                  {
                    WriteYellowLine(string.Format("  L:{0,3}     : This license already exists in DB, skipping", nRow));
                    ngLicSkipped++;
                  }
                  else
                  {
                    WriteRedLine(string.Format("  L:{0,3}     : This license already exists in DB.", nRow));
                    ngLicImported = 0;
                    conTran.Rollback();
                    ShowStatisticsForImportLicenses();
                    return 1;
                  }
                }
                else
                {
                  cmd.CommandText = cmdtext;
                  dback = cmd.ExecuteScalar();
                  // ExecuteScalar gives null when there is no row. Otherwise the id of the single
                  // match is taken.
                  if (dback != DBNull.Value && dback != null)
                    lichist_id = int.Parse(dback.ToString());
              //--------------------------------
              // 2.1. if licence NOT exist, create it
              if (lichist_id == 0)
              {
                // New licence: the inserted id is captured through OUTPUT into a table variable
                // and returned by the final SELECT. The creator comes from the system person row.
                cmd = new SqlCommand(@"
DECLARE @ident_table TABLE(id INT);

INSERT INTO tblLicHist (lintProductId,LicenseCount,dteDate,dteDateExpire,
txtLicName,txtMemo,CreatedPersonId,txtDepartment,txtInventoryNum,txtActivationKey,LicTypeId,LicKindId,
dteUpgradeTo,OrganizationNodeId)
OUTPUT inserted.intLicHistId INTO @ident_table
SELECT @productId,@count,@dtesince,@dteuntil,@licname,@licnote,iPersonId,
@department,@invno,@actkey,@LicType,@lickind,@dteupgrade,@organizationId 
FROM tPerson WHERE bPersonSystem=1;
SELECT TOP 1 id FROM @ident_table", conn, conTran);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@productId", System.Data.SqlDbType.Int).Value = productId;
                cmd.Parameters.Add("@count", System.Data.SqlDbType.Int).Value = lic_count;
                cmd.Parameters.Add("@dtesince", System.Data.SqlDbType.DateTime).Value = valid_from.ToUniversalTime();
                if (valid_to.Year == 1)
                  cmd.Parameters.Add("@dteuntil", System.Data.SqlDbType.DateTime).Value = DBNull.Value;
                else
                  cmd.Parameters.Add("@dteuntil", System.Data.SqlDbType.DateTime).Value = valid_to.ToUniversalTime();
                // An empty licence name falls back to the product name as written in the CSV, not
                // lower-cased.
                if (licname.Length == 0)
                  cmd.Parameters.Add("@licname", System.Data.SqlDbType.NVarChar, 255).Value = prodname;
                else
                  cmd.Parameters.Add("@licname", System.Data.SqlDbType.NVarChar, 255).Value = licname;
                // Empty text fields are stored as NULL through StringOrNull, which is what the IS
                // NULL conditions of the search expect on a later run.
                cmd.Parameters.Add("@licnote", System.Data.SqlDbType.NText).Value = StringOrNull(licnote);
                cmd.Parameters.Add("@department", System.Data.SqlDbType.NVarChar, 255).Value = StringOrNull(costcentre);
                cmd.Parameters.Add("@invno", System.Data.SqlDbType.NVarChar, 255).Value = StringOrNull(invno);

                switch (lictype)
                {
                  case LicType.Normal:
                    cmd.Parameters.Add("@LicType", System.Data.SqlDbType.Int).Value = (int)EnumTransType.Normal;
                    break;
                  case LicType.Float:
                    cmd.Parameters.Add("@LicType", System.Data.SqlDbType.Int).Value = (int)EnumTransType.Float;
                    break;
                  case LicType.Multi:
                    cmd.Parameters.Add("@LicType", System.Data.SqlDbType.Int).Value = (int)EnumTransType.Multi;
                    break;
                  case LicType.OEM:
                    cmd.Parameters.Add("@LicType", System.Data.SqlDbType.Int).Value = (int)EnumTransType.OEM;
                    break;
                  case LicType.CAL:
                    cmd.Parameters.Add("@LicType", System.Data.SqlDbType.Int).Value = (int)EnumTransType.CAL;
                    break;
                  case LicType.Err:
                  default:
                    WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Unknown license type '{2}' (must be: Normal,Multi,Float,OEM, CAL)",
                                               nRow, (int)ColDefImpLic.LicType, line[(int)ColDefImpLic.LicType]));
                    if (CmdLine[CmdParam.ForceImport].IsPresent)
                    {
                      ngLicSkipped++;
                      continue;
                    }
                    conTran.Rollback();
                    ngLicImported = 0;
                    ShowStatisticsForImportLicenses();
                    return 1;
                }
                // The model is checked before its value is bound, so a row with an unknown model
                // never reaches the insert.
                if (lic_mode == LicMode.Err)
                {
                  WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Unknown license kind '{2}' (must be: \"per [device,user,connection,processor]\")", 
                                             nRow, (int)ColDefImpLic.LicCAL, line[(int)ColDefImpLic.LicCAL]));
                  if (CmdLine[CmdParam.ForceImport].IsPresent)
                  {
                    ngLicSkipped++;
                    continue;
                  }
                  conTran.Rollback();
                  ngLicImported = 0;
                  ShowStatisticsForImportLicenses();
                  return 1;
                }
                cmd.Parameters.Add("@lickind", System.Data.SqlDbType.Int).Value = (int)lic_mode;
                if (lic_upgTo.Year == 1)
                  cmd.Parameters.Add("@dteupgrade", System.Data.SqlDbType.DateTime).Value = DBNull.Value;
                else
                  cmd.Parameters.Add("@dteupgrade", System.Data.SqlDbType.DateTime).Value = lic_upgTo.ToUniversalTime();
                cmd.Parameters.Add("@actkey", System.Data.SqlDbType.NVarChar, 1024).Value = StringOrNull(actkey);
                cmd.Parameters.Add("@product", System.Data.SqlDbType.NVarChar, 255).Value = prodname.ToLower();
                if (licOrg == -1)
                  cmd.Parameters.Add("@organizationId", System.Data.SqlDbType.Int).Value = DBNull.Value;
                else
                  cmd.Parameters.Add("@organizationId", System.Data.SqlDbType.Int).Value = licOrg;

                // The INSERT ... SELECT takes its creator from tPerson rows where bPersonSystem=1.
                // If there is no such row, nothing is inserted, and TOP 1 over the empty table
                // variable yields no row, read as 0.
                lichist_id = Convert.ToInt32(cmd.ExecuteScalar());
                if (lichist_id == 0)
                {
                  if (CmdLine[CmdParam.ForceImport].IsPresent)
                  {
                    WriteYellowLine(string.Format("  L:{0,3}     : Can't create new license", nRow));
                    ngLicSkipped++;
                    continue;
                  }
                  else
                  {
                    WriteRedLine(string.Format("  L:{0,3}     : Can't create new license", nRow));
                    ngLicImported = 0;
                    conTran.Rollback();
                    ShowStatisticsForImportLicenses();
                    return 1;
                  }
                }
                else
                {
                  // Only newly created licences are counted. Rows that reuse an existing licence
                  // add items or documents without changing ngLicImported.
                  ngLicImported++;
                }
              }

                  // --------------------------------
                  // Insert PC item if exists
                  if (pc_user.Length > 0)
                  {
                    // nodeid comes from the caches filled in the check pass, looked up with the
                    // lower-cased name used as the key there.
                    int nodeid = 0;
                    if (lic_mode == LicMode.PerUser)
                      dicUsers.TryGetValue(pc_user.ToLower(), out nodeid);
                    else
                      dicComputers.TryGetValue(pc_user.ToLower(), out nodeid);

                    // Under /force the rest of the row is abandoned without counting it as
                    // skipped.
                    if (nodeid == 0)
                    {
                      WriteRedLine(string.Format(" L:{0,3},C:{1,2}: {3} '{2}' not found (or multiple) in DB", nRow, (int)ColDefImpLic.ItmPcUser, pc_user,
                        lic_mode == LicMode.PerUser ? "User" : "Computer"));
                      if (CmdLine[CmdParam.ForceImport].IsPresent)
                        continue;
                      else
                      {
                        ngLicImported = 0;
                        conTran.Rollback();
                        ShowStatisticsForImportLicenses();
                        return 1;
                      }
                    }

                    // check duplicate item
                    cmd = new SqlCommand(@"
SELECT COUNT(*) FROM tblLicHistItem WHERE lintLicHistId=@lichistid AND NodeId=@nodeId", conn, conTran);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@nodeId", System.Data.SqlDbType.Int).Value = nodeid;
                    cmd.Parameters.Add("@lichistid", System.Data.SqlDbType.Int).Value = lichist_id;
                    dback = cmd.ExecuteScalar();

                    if (int.Parse(dback.ToString()) == 0)
                    {
                      cmd = new SqlCommand(@"INSERT INTO tblLicHistItem (lintLicHistId,NodeId,ActivationKey,txtMemo,txtInventoryNum,txtDepartment,txtRequest)
VALUES (@lichist,@nodeId,@itmak,@itmnote,@itmin,@itmdep,@itmreq)", conn, conTran);
                      cmd.Parameters.Clear();
                      cmd.Parameters.Add("@lichist", System.Data.SqlDbType.Int).Value = lichist_id;
                      cmd.Parameters.Add("@itmak", System.Data.SqlDbType.NVarChar, 255).Value = StringOrNull(itm_ak);
                      cmd.Parameters.Add("@itmnote", System.Data.SqlDbType.Text).Value = StringOrNull(itm_note);
                      cmd.Parameters.Add("@itmin", System.Data.SqlDbType.NVarChar, 255).Value = StringOrNull(itm_in);
                      cmd.Parameters.Add("@itmdep", System.Data.SqlDbType.NVarChar, 255).Value = StringOrNull(itm_cost);
                      cmd.Parameters.Add("@itmreq", System.Data.SqlDbType.NVarChar, 255).Value = StringOrNull(itm_req);
                      cmd.Parameters.Add("@nodeId", System.Data.SqlDbType.Int).Value = nodeid;

                      // ExecuteNonQuery returns the number of inserted rows, so 0 means the item
                      // was not written.
                      if (cmd.ExecuteNonQuery() == 0)
                      {
                        if (CmdLine[CmdParam.ForceImport].IsPresent)
                        {
                          WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: Can't import PC item, '{2}' was not imported",
                                                        nRow, (int)ColDefImpLic.ItmPcUser, pc_user));
                          ngLicSkipped++;
                          continue;
                        }
                        else
                        {
                          WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Can't import PC item '{2}' for this license", 
                                                     nRow, (int)ColDefImpLic.ItmPcUser, pc_user));
                          ngLicImported = 0;
                          conTran.Rollback();
                          ShowStatisticsForImportLicenses();
                          return 1;
                        }

                      }

                      // Runs after each new item and takes only the licence id.
                      cmd = new SqlCommand(@"exec spRefreshLicProductCoverage @licHistId", conn, conTran);
                      cmd.Parameters.Clear();
                      cmd.Parameters.Add("@licHistId", System.Data.SqlDbType.Int).Value = lichist_id;
                      cmd.ExecuteNonQuery();
                    }
                    else
                    {
                      // Duplicates follow the same rule as other failures: with /force a warning
                      // and a skip, otherwise the whole import is rolled back.
                      if (CmdLine[CmdParam.ForceImport].IsPresent)
                      {
                        WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: Duplicit PC item, '{2}' was not imported",
                                                      nRow, (int)ColDefImpLic.ItmPcUser, pc_user));
                        ngLicSkipped++;
                        continue;
                      }
                      else
                      {
                        WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Duplicit PC item '{2}' for this license",
                                                   nRow, (int)ColDefImpLic.ItmPcUser, pc_user));
                        ngLicImported = 0;
                        conTran.Rollback();
                        ShowStatisticsForImportLicenses();
                        return 1;
                      }
                    }
                  }

                  // --------------------------------
                  // Insert Document (invoice) if present
                  // --------------------------------
                  if (invoice_no.Length > 0)
                  {
                    // An invoice number that already exists as a kind-1 document, ignoring case,
                    // is reused and only linked. A new number creates the document together with
                    // its reseller, its licence link and an optional attachment.
                    int documentid = 0;
                    cmd = new SqlCommand(@"select id from tblDocument as d
where lintDocumentKindId=1
	AND lower(IdNumber) = LOWER(@docno)", conn, conTran);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@docno", System.Data.SqlDbType.NVarChar, 255).Value = invoice_no.ToLower();
                    dback = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no document matches, leaving documentid at 0.
                    if (dback != null)
                      documentid = int.Parse(dback.ToString());

                    // if doc not exist, create it
                    if (documentid == 0)
                    {
                      // A named reseller is created when it is missing; an empty name leaves the
                      // invoice without one. Its UID is max+1 over rows with txtCertifiedBy IS
                      // NULL, or 1 when there are none, so two importers running at the same time
                      // could pick the same UID.
                      cmd = new SqlCommand(@"if not exists (select intCompanyId from tblCompany where lower(txtName) = lower(@docreseller) AND bolReseller=1)
begin insert into tblCompany (intCompanyUID,txtName,bolProducer,bolReseller,bolPrint,dteTimeStamp,bolValid)
select case when count(*) = 0 then 1 else max(intCompanyUID)+1 end, @docreseller, 0, 1,	0, getdate(), 1
from tblCompany where txtCertifiedBy IS NULL;
select scope_identity();
end
else select intCompanyId from tblCompany where LOWER(txtName) = LOWER(@docreseller) AND bolReseller=1;", conn, conTran);

                      cmd.Parameters.Clear();
                      cmd.Parameters.Add("@docreseller", System.Data.SqlDbType.NVarChar, 255).Value = invoice_reseller;

                      // An empty reseller skips the reseller script, and the document stores NULL
                      // as lintResellerCompanyId.
                      object reseller_id = DBNull.Value;
                      if (invoice_reseller.Length > 0)
                        reseller_id = int.Parse(cmd.ExecuteScalar().ToString());

                      // This script also links the document to the licence, so the link statement
                      // below finds the row already present.
                      cmd = new SqlCommand(@"
declare @documentId int, @personId int, @documentFolderId int;
select @documentFolderId = (
    SELECT TOP 1 DF.id as DocumentFolderId
    FROM DocumentFolder DF
    WHERE DF.SwLicenses = 1
    ORDER BY DF.id ASC);
select @personId=iPersonId from tPerson where bPersonSystem=1;
insert into tblDocument (IdNumber,lintDocumentKindId,txtMemo,CreatedDate,lintResellerCompanyId,txtIdNumber2,liCreatedPersonId,TransferConfirmTypeId,DocumentFolderId)
	values (@docno,1,@docnote,@created,@docreseller,@docno2,@personId,1,@documentFolderId);
select @documentId=scope_identity();
insert into LicHistDocument (LicHistId,AMDocumentId) values (@lichistid,@documentId);
select @documentId;", conn, conTran);

                      cmd.Parameters.Clear();
                      cmd.Parameters.Add("@docno", System.Data.SqlDbType.NVarChar, 255).Value = invoice_no;
                      cmd.Parameters.Add("@lichistid", System.Data.SqlDbType.Int).Value = lichist_id;
                      cmd.Parameters.Add("@docnote", System.Data.SqlDbType.NVarChar, 255).Value = invoice_nt;
                      cmd.Parameters.Add("@docreseller", System.Data.SqlDbType.Int).Value = reseller_id;
                      cmd.Parameters.Add("@docno2", System.Data.SqlDbType.NVarChar, 255).Value = invoice_CN;
                      // invoice_dc is MinValue only when the date column is empty. The check pass
                      // requires a date for every document number, so rows that reach this point
                      // carry one.
                      cmd.Parameters.Add("@created", System.Data.SqlDbType.DateTime).Value = invoice_dc.ToUniversalTime();

                      dback = cmd.ExecuteScalar();
                      if (dback == null || int.Parse(dback.ToString()) == 0)
                      {
                        if (CmdLine[CmdParam.ForceImport].IsPresent)
                        {
                          WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: Can't create document, '{2}' was not imported", 
                                                        nRow, (int)ColDefImpLic.DocNo, invoice_no));
                          ngLicSkipped++;
                          continue;
                        }
                        else
                        {
                          WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Can't create document '{2}'",
                                                     nRow, (int)ColDefImpLic.DocNo, invoice_no));
                          ngLicImported = 0;
                          conTran.Rollback();
                          ShowStatisticsForImportLicenses();
                          return 1;
                        }
                      }
                      documentid = int.Parse(dback.ToString());

                      // The attachment is added only to a newly created document, with the path
                      // stored in both sDocument and Url. A reused invoice keeps its attachments
                      // unchanged.
                      if (documentid > 0 && invoice_ap.Length > 0)
                      {
                        // The same command object is reused with new text, so its parameters are
                        // cleared first.
                        cmd.CommandText = "insert into tDocument (sDocument,Url,AMDocumentId) values (@docpath,@docpath,@documentId)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("docpath", System.Data.SqlDbType.NVarChar).Value = invoice_ap;
                        cmd.Parameters.Add("documentId", System.Data.SqlDbType.Int).Value = documentid;
                        cmd.ExecuteNonQuery();
                      }
                    }
                    // create documentd link for lichist
                    cmd = new SqlCommand(@"if not exists(select * from LicHistDocument where LicHistId=@lichistid AND AMDocumentId=@docid)
insert into LicHistDocument (LicHistId,AMDocumentId) values (@lichistid,@docid);", conn, conTran);
                    // For a reused invoice this statement creates the link. For a document created
                    // above, the link already exists and the IF NOT EXISTS guard skips the insert.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@lichistid", System.Data.SqlDbType.Int).Value = lichist_id;
                    cmd.Parameters.Add("@docid", System.Data.SqlDbType.Int).Value = documentid;
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                      if (CmdLine[CmdParam.ForceImport].IsPresent)
                      {
                        WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: Can't create document link, '{2}' was not imported", 
                                                      nRow, (int)ColDefImpLic.DocNo, invoice_no));
                        ngLicSkipped++;
                        continue;
                      }
                      else
                      {
                        WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Can't create document link for '{2}'", 
                                                   nRow, (int)ColDefImpLic.DocNo, invoice_no));
                        ngLicImported = 0;
                        conTran.Rollback();
                        ShowStatisticsForImportLicenses();
                        return 1;
                      }
                    }
                  }

                  if (certno.Length > 0) // insert certificate
                  {
                    // Same pattern as the invoice, with document kind 4. A new certificate takes
                    // the server's current time as its date and gets no reseller, note or creator.
                    int certid = 0;
                    cmd = new SqlCommand(@"SELECT id FROM tblDocument AS d
WHERE lintDocumentKindId=4
	AND LOWER(IdNumber) = LOWER(@certno)", conn, conTran);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@certno", System.Data.SqlDbType.NVarChar, 255).Value = certno.ToLower();
                    dback = cmd.ExecuteScalar();
                    if (dback != null)
                      certid = int.Parse(dback.ToString());

                    // if CERT not exist, create it
                    if (certid == 0)
                    {
                      cmd = new SqlCommand(@"
DECLARE @documentid INT, @documentFolderId INT;
select @documentFolderId = (
    SELECT TOP 1 DF.id as DocumentFolderId
    FROM DocumentFolder DF
    WHERE DF.SwLicenses = 1
    ORDER BY DF.id ASC);
INSERT INTO tblDocument (IdNumber,lintDocumentKindId,CreatedDate,TransferConfirmTypeId,DocumentFolderId) VALUES (@certno,4,GETDATE(),1,@documentFolderId);
SELECT @documentid=SCOPE_IDENTITY();
INSERT INTO LicHistDocument (LicHistId,AMDocumentId) VALUES (@lichistid,@documentid);
SELECT @documentid;", conn, conTran);

                      cmd.Parameters.Clear();
                      cmd.Parameters.Add("@lichistid", System.Data.SqlDbType.Int).Value = lichist_id;
                      cmd.Parameters.Add("@certno", System.Data.SqlDbType.NVarChar, 255).Value = certno;

                      dback = cmd.ExecuteScalar();
                      // Like the invoice script, this one also inserts the licence link, so the
                      // link statement below finds it already present for a new certificate.
                      if (dback == null || int.Parse(dback.ToString()) == 0)
                      {
                        if (CmdLine[CmdParam.ForceImport].IsPresent)
                        {
                          WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: Can't create certificate, '{2}' was not imported", 
                                                        nRow, (int)ColDefImpLic.LicCertNo, certno));
                          ngLicSkipped++;
                          continue;
                        }
                        else
                        {
                          WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Can't create certificate '{2}'", 
                                                     nRow, (int)ColDefImpLic.LicCertNo, certno));
                          ngLicImported = 0;
                          conTran.Rollback();
                          ShowStatisticsForImportLicenses();
                          return 1;
                        }
                      }
                      certid = int.Parse(dback.ToString());
                    }
                    // create documentd link for lichist
                    cmd = new SqlCommand(@"IF NOT EXISTS(SELECT * FROM LicHistDocument WHERE LicHistId=@lichistid AND AMDocumentId=@certid)
INSERT INTO LicHistDocument (LicHistId,AMDocumentId) VALUES (@lichistid,@certid);", conn, conTran);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@lichistid", System.Data.SqlDbType.Int).Value = lichist_id;
                    cmd.Parameters.Add("@certid", System.Data.SqlDbType.Int).Value = certid;
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                      if (CmdLine[CmdParam.ForceImport].IsPresent)
                      {
                        WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: Can't create certificate link, '{2}' was not imported", 
                                                      nRow, (int)ColDefImpLic.LicCertNo, certno));
                        // No continue is needed here, because the certificate is the last step of
                        // the row.
                        ngLicSkipped++;
                      }
                      else
                      {
                        WriteRedLine(string.Format(" L:{0,3},C:{1,2}: Can't create certificate link for '{2}'", 
                                                   nRow, (int)ColDefImpLic.LicCertNo, certno));
                        ngLicImported = 0;
                        conTran.Rollback();
                        ShowStatisticsForImportLicenses();
                        return 1;
                      }
                    }
                  }

                } // if license exist or not ?
              }
            } // while line != null


            // Only reached after every row has been handled, so a run either keeps all written
            // rows or, after a rollback, none.
            conTran.Commit();
          }
          catch (SqlException ex)
          {
            // Only SqlException is handled here. The rollback sets ngLicImported to 0 because none
            // of the counted licences remain. Other exception types leave this method without this
            // handling.
            if (conTran != null)
              conTran.Rollback();
            ngLicImported = 0;
            WriteRedLine(string.Format("L:{0,4}: {1}", nRow, ex.ToString()));
            ShowStatisticsForImportLicenses();
            return 1;
          }
      // done
      ShowStatisticsForImportLicenses();

      return 0;
    }

    /// <summary>
    /// Brings the per-user assignments of licences into line with the CSV. For each valid licence
    /// named by UId, every listed user gets an item and every existing item whose user is not
    /// listed is released. The check pass resolves licences and users and creates missing users.
    /// The import pass works from the objects the check built and does not reread the file.
    /// </summary>
    private static int UpdateItems(SqlConnection conn, CSVReader csv)
    {
      // The system person is used as the API's acting person and as the creator of new user
      // objects.
      Mimerex.API.Common.Model.Database.tPerson sysPerson = null;
      // The library is released by DisposeLibrary in the finally block of the import pass.
      APIConfig.InitLibrary();

      try
      {
        // The API is first configured without a person so that Person.GetSystem can run, then
        // again with that person so later calls act as it.
        APIConfig.ConfigureMimerexAPI(null, conn, null, ConnectionString);
        sysPerson = Mimerex.API.Common.Person.GetSystem();
        APIConfig.ConfigureMimerexAPI(sysPerson, conn, null, ConnectionString);

        // Users are matched and created through their e-mail property, so a template without it
        // stops the mode before any row is read.
        if (!Mimerex.API.AM.ObjectProperty.TemplateContains(Mimerex.API.Common.Model.Database.AmObject.ClassCode.User,
            Mimerex.API.Common.Model.Database.tblKind.KindCode.EMail))
        {
          WriteRedLine("The template of User object doesn't contain the E-mail property so user objects can't be paired with the users in the CSV file.");
          return 1;
        }
      }
      catch (Exception ex)
      {
        WriteRedLine(ex.ToString());
        return 1;
      }

      // licenses and users are keyed by lower-cased UId and e-mail, so each distinct value is
      // resolved once. licItems holds one entry per accepted row, duplicates included.
      Dictionary<string, CsvLicense> licenses = new Dictionary<string, CsvLicense>();
      Dictionary<string, CsvUser> users = new Dictionary<string, CsvUser>();
      List<CsvLicenseItem> licItems = new List<CsvLicenseItem>();
      string[] line;
      int nRow = 0;

      // The check creates the users that are missing. It runs in a transaction that is committed
      // only when the import follows, so a check alone leaves the database as it was.
      SqlTransaction chkTran = conn.BeginTransaction();
      // Every API call after this joins the check transaction until the Commit or Rollback below.
      APIConfig.ConfigureMimerexAPI(sysPerson, conn, chkTran, ConnectionString);

      // Check CSV data integrity
      try
      {
        Console.WriteLine("\x10 Checking CSV data integrity...");

        // Headers exists, ignore header line
        if (CmdLine[CmdParam.Headers].IsPresent)
        {
          nRow++;
          if ((line = csv.GetCSVLine()) == null)
          {
            WriteRedLine(string.Format(" L:{0,3}     : Header line not found (first line not exist in CSV)", 0));
            return 1;
          }
        }

        // Main CSV check/read loop
        while ((line = csv.GetCSVLine()) != null)
        {
          nRow++;
          if (nRow % 10 == 0)
            WriteRetreat(string.Format("Line: {0}", nRow));

          // Empty line, skip
          if (line.Length == 0) continue;

          // A short row is recorded and skipped before any column is read.
          if (line.Length < (int)ColDefUpdIte.ColCount)
          {
            WriteRedLine(string.Format(" L:{0,3}     : Low number of columns ({1} < {2})", nRow, line.Length, (int)ColDefUpdIte.ColCount));
            IgnoreLine(nRow);
            continue;
          }

          CsvLicense lic = null;
          var id = line[(int)ColDefUpdIte.UId];
          var count = line[(int)ColDefUpdIte.LicCount];
          // Only the first row of a UId reads the database and its count column. Later rows reuse
          // that CsvLicense, so a different count on a later row is ignored: rows 'X;50;…' then
          // 'X;60;…' give licence X a count of 50.
          if (!licenses.TryGetValue(id.ToLower(), out lic))
          {
            var cmd = new SqlCommand(@"select intLicHistId, LicKindId, AutoAssign from tblLicHist where lower(UId)=lower(@uid)", conn, chkTran);
            cmd.Parameters.Add("@uid", SqlDbType.NVarChar, 255).Value = id;
            int dbId = 0;
            int licKind = 0;
            bool autoAssign = false;
            using (var rd = cmd.ExecuteReader())
            {
              if (rd.Read())
              {
                dbId = (rd["intLicHistId"] as int?) ?? 0;
                licKind = (rd["LicKindId"] as int?) ?? 0;
                autoAssign = (rd["AutoAssign"] as bool?) ?? false;
              }
              // A second row means the UId is ambiguous, which is treated like an unknown licence.
              if (rd.Read())
              {
                dbId = 0;
              }
            }

            // An unknown UId is only a warning. The row is ignored and nothing is cached, so every
            // further row with that UId warns again.
            if (dbId == 0)
            {
              WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: Unknown license with UId {2}.", nRow, (int)ColDefUpdIte.UId, id));
              IgnoreLine(nRow);
              continue;
            }

            var valid = true;

            // Only per-user licences (LicKindId 2) can be processed. Without /force this is an
            // error that blocks the import; with /force it is a warning and the row is ignored.
            // Either way the licence is stored with Valid false, and the import loop handles only
            // valid licences, so no row of that UId changes assignments.
            if (licKind != (int)LicMode.PerUser)
            {
              valid = false;
              var msg = string.Format(" L:{0,3},C:{1,2}: License {2} can’t be processed because of its Licensing model. It has to be set to \"per user\".",
                                nRow, (int)ColDefUpdIte.UId, id);
              if (CmdLine[CmdParam.ForceImport].IsPresent)
              {
                WriteYellowLine(msg);
                IgnoreLine(nRow);
              }
              else
              {
                WriteRedLine(msg);
              }
            }

            // Automatic assignment only warns and leaves the licence valid.
            if (autoAssign)
            {
              WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: License {2} uses automatic assigning. For proper functioning, turn this feature off for this license.",
                      nRow, (int)ColDefUpdIte.UId, id));
            }
            int licCount;
            int? assignedLicenses = null;
            // An empty count leaves assignedLicenses null, and the stored count is then not
            // updated. '50' sets 50, while 'fifty' marks the licence invalid.
            if (Int32.TryParse(count, out licCount))
              assignedLicenses = licCount;

            if (!assignedLicenses.HasValue && !String.IsNullOrEmpty(count))
            {
              valid = false;
              var msg = string.Format(" L:{0,3},C:{1,2}: Invalid license count: {2}.",
                                nRow, (int)ColDefUpdIte.LicCount, count);
              if (CmdLine[CmdParam.ForceImport].IsPresent)
              {
                WriteYellowLine(msg);
                IgnoreLine(nRow);
              }
              else
              {
                WriteRedLine(msg);
              }
            }

            lic = new CsvLicense(id.ToLower(), assignedLicenses, dbId, valid);
            licenses.Add(id.ToLower(), lic);
          }

          CsvUser user = null;
          var email = line[(int)ColDefUpdIte.UserEmail];
          var name = line[(int)ColDefUpdIte.UserName];
          if (!users.TryGetValue(email.ToLower(), out user))
          {
            int nodeId = 0;
            int cntAssigned = 0;
            // Finds active objects whose property with kind code 46 on class 7 equals the e-mail,
            // ignoring case. It returns the lowest node id and the number of matches. No row means
            // no such user exists.
            using (var cmd = new SqlCommand(@"select 
	                            min(n.intNodeId) NodeId,
	                            count(1) cnt
                            from tblNode n
                            join tblProperty p on p.lintNodeId=n.intNodeId
                            join tblKind k on k.intKindId = p.lintKindId and k.intKindCode = 46
                            where n.IsActive = 1
	                            and n.lintClassId=7
	                            and lower(p.txtValue) = lower(@email)
                            group by p.txtValue", conn, chkTran))
            {
              cmd.Parameters.Add("@email", SqlDbType.NVarChar, 255).Value = email;

              using (var rd = cmd.ExecuteReader())
              {
                if (rd.Read())
                {
                  nodeId = (rd["NodeId"] as int?) ?? 0;
                  cntAssigned = (rd["cnt"] as int?) ?? 0;
                }
              }
            }

            // A missing user is created at once during the check phase, inside the check's
            // transaction.
            if (nodeId == 0)
            {
              // The new user goes into the imported-objects folder that the API finds or creates.
              // Its name is the CSV name, which may be empty.
              var folderId = Mimerex.API.AM.Object.FindOrCreateImportedObjectsFolder();
              nodeId = Mimerex.API.AM.Object.CreateByClass(Mimerex.API.Common.Model.Database.AmObject.ClassCode.User, name, folderId, sysPerson.iPersonId);
              Mimerex.API.AM.ObjectProperty.Update(nodeId, Mimerex.API.Common.Model.Database.tblKind.KindCode.EMail, email, true);
              if (!String.IsNullOrEmpty(name))
              {
                try
                {
                  // A rejected name property is ignored, and the user keeps only its e-mail.
                  Mimerex.API.AM.ObjectProperty.Update(nodeId, Mimerex.API.Common.Model.Database.tblKind.KindCode.PersonName, name, true);
                }
                catch (Mimerex.API.AM.Exceptions.InvalidPropertyException) { }
              }
              // Runs after the properties are set, on the new node only.
              using (var cmd = new SqlCommand(@"exec spCalcNodeName @nodeId", conn, chkTran))
              {
                cmd.Parameters.Add("nodeId", SqlDbType.Int).Value = nodeId;
                cmd.ExecuteNonQuery();
              }
            }
            else if (cntAssigned > 1)
            {
              // With several matches the row is not ignored: it is assigned to the lowest node id
              // returned by min().
              WriteYellowLine(string.Format(" L:{0,3},C:{1,2}: Found more users with e-mail {2}. Assigned to the one with lowest Id.",
                nRow, (int)ColDefUpdIte.UserEmail, email));
            }

            // Cached with the found or new node id, so later rows with the same e-mail reuse it
            // without another query or creation.
            user = new CsvUser(email.ToLower(), name, nodeId);
            users.Add(email.ToLower(), user);
          }

          // Every accepted row adds an item, even for an invalid licence. Such items are passed
          // over later by the Valid filter of the import loop.
          licItems.Add(new CsvLicenseItem(lic, user));

        } // while line != null
      }
      catch (SqlException ex)
      {
        // Only SQL errors are caught here. Other exceptions from user creation leave this method.
        WriteRedLine(ex.ToString());
        ShowStatisticsForUpdateItems();
        return 1;
      }

      // print check results
      WriteCheckResults();

      // Without /import, or with errors and no /force, the rollback removes every user the check
      // created.
      if ((ngErrors != 0 && !CmdLine[CmdParam.ForceImport].IsPresent) || !CmdLine[CmdParam.Import].IsPresent)
      {
        chkTran.Rollback();
        ShowStatisticsForUpdateItems();
        Console.WriteLine("NOTE: If you want to import data, use /import switch or /force if necessary");
        return 1; // errors occurred
      }
      // Users created during the check are kept before any licence is changed.
      chkTran.Commit();

      // ---------------------------------------
      // Start import into DB
      // ---------------------------------------
      WriteStartImport();

      try
      {
        // Each licence gets its own transaction. A failure rolls back only that licence and
        // rethrows, which stops the loop, while licences committed earlier stay changed.
        foreach (var lic in licenses.Values.Where(l => l.Valid))
        {
          var conTran = conn.BeginTransaction();
          APIConfig.ConfigureMimerexAPI(sysPerson, conn, conTran, ConnectionString);

          try
          {
            //update license: set count & create license items
            if (lic.Count != null)
              Mimerex.API.AM.License.UpdateCount(lic.DatabaseId, (int)lic.Count);
            // Read before any assignment, so the release step compares the CSV only with items
            // that existed before this licence was processed.
            var itemsDb = Mimerex.API.AM.License.GetValidItems(lic.DatabaseId).ToList();

            //process all licence items
            foreach (var item in licItems.Where(item => item.License.DatabaseId == lic.DatabaseId))
            {
              try
              {
                // ngLicAssigned rises only when Assign returns normally.
                // LicenseAlreadyAssignedException is caught and ignored, so those pairs are not
                // counted.
                Mimerex.API.AM.License.Assign(new Mimerex.API.Common.Model.Database.tblLicHistItem()
                {
                  lintLicHistId = item.License.DatabaseId,
                  NodeId = item.User.DatabaseId
                });
                ngLicAssigned++;
              }
              catch (Mimerex.API.AM.Exceptions.LicenseAlreadyAssignedException)
              {
                /* ignore, license is already assigned */
              }
            }

            //Remove unused licenses
            foreach (var itemDb in itemsDb.Where(item =>
                      !licItems.Contains(new CsvLicenseItem(item.lintLicHistId, item.NodeId.GetValueOrDefault(0)), new LicenseItemEqualityComparer())))
            {
              Mimerex.API.AM.License.Release(itemDb.intLicHistItemId, null);
              ngLicReleased++;
            }

            conTran.Commit();
          }
          catch (Exception)
          {
            if (conTran != null)
              conTran.Rollback();
            throw;
          }
        }
      }
      catch (Exception ex)
      { WriteRedLine(ex.ToString()); return 1; }
      finally
      {
        // Runs on success and on failure, so the statistics also follow an error message.
        APIConfig.DisposeLibrary();
        // done
        ShowStatisticsForUpdateItems();
      }

      return 0;
    }


    /// <summary>
    /// Errors take precedence over warnings: with 1 error and 5 warnings the result reads 'errors'.
    /// </summary>
    private static void WriteCheckResults()
    {
      Console.Write("\x10 CSV data integrity check finished with ");
      if (ngErrors != 0)
      {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("errors");
        Console.ForegroundColor = ConsoleColor.Gray;
      }
      else
        if (ngWarnings != 0)
        {
          Console.ForegroundColor = ConsoleColor.Yellow;
          Console.WriteLine("warnings");
          Console.ForegroundColor = ConsoleColor.Gray;
        }
        else
          WriteGreenLine("no errors/warnings");
    }

    private static void WriteStartImport()
    {
      // A forced import is announced with the word 'forced' in red, so it stands out from a normal
      // run.
      if (CmdLine[CmdParam.ForceImport].IsPresent)
      {
        Console.Write("\x10 Starting");
        Console.ForegroundColor = ConsoleColor.Red;
        Console.Write(" forced ");
        Console.ForegroundColor = ConsoleColor.Gray;
        Console.WriteLine("import");
      }
      else
        Console.WriteLine("\x10 Starting import");
    }

    // Helper vars
    private static List<int> lstIgnoredLines = new List<int>();   // list of lines which are skipped 
                                                                  //        dueto bad format, not existing PC obj, etc
    private static int ngLicImported = 0;       // licences itself (not items) imported into DB
    /// <summary>
    /// Rows ignored by IgnoreLine, plus rows skipped under /force in the import pass.
    /// </summary>
    private static int ngLicSkipped = 0;        // licences itself (not items) not imported due to errors
    /// <summary>
    /// Raised only by WriteRedLine.
    /// </summary>
    private static int ngErrors = 0;            // errors count
    /// <summary>
    /// Raised only by WriteYellowLine.
    /// </summary>
    private static int ngWarnings = 0;          // warnings count
    /// <summary>
    /// Length of the last progress text, used to pad the next one. WriteRetreatFinish sets it back
    /// to 0.
    /// </summary>
    private static int nLastRetStrLen = 0;

    /// <summary>
    /// Items assigned in UpdateItems, counting only Assign calls that returned normally.
    /// </summary>
    private static int ngLicAssigned = 0;
    /// <summary>
    /// Items released in UpdateItems because the CSV did not list them.
    /// </summary>
    private static int ngLicReleased = 0;

    /// <summary>
    /// Command line object
    /// </summary>
    private static CmdLine CmdLine = new CmdLine();
  }
}
