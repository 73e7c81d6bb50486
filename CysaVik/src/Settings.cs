/*
 * Holds the program's configuration in static fields guarded by one lock, stores it under an HKLM
 * registry key, and converts it to and from comma-separated Name=Value text. Load fills the fields
 * from the registry, trying the Wow6432Node path when the native key is missing, and keeps the
 * field defaults when neither key exists. Get renders a consistent snapshot under the lock. Set
 * parses the same format, changes only the keys present and then calls Save, which writes every
 * field back to the native path. Registry errors are logged through Logger rather than thrown, but
 * parse errors in Set reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Security;
using System.ServiceProcess;
using System.Threading;
using System.Security.Permissions;
using System.Security.AccessControl;

namespace CysaVik
{
  class Settings
  {
    /// <summary>
    /// The single lock for every F-prefixed field. Get and Set hold it across many fields at once,
    /// and Set calls Save while holding it. This works because Monitor locks are re-entrant, so
    /// Save's property reads on the same thread take Sync again without blocking.
    /// </summary>
    private static object Sync = new Object();
    /// <summary>
    /// These initializers apply only when Load finds no registry key. When the key exists but a
    /// value is missing, Load uses its own fallbacks instead, which differ for some fields, e.g.
    /// "8760" for localTCPPort and "0" for the receiver and line numbers.
    /// </summary>
    private static string FIPComIP = "";
    private static string FIPComPort = "";
    private static bool FLocalOutputEnabled = false;
    private static bool FEnableLocalCom = false;
    private static bool FEnableLocalTCP = false;
    private static string FLocalComSettings = "";
    private static bool FLocalComHeartBeatEnabled = false;
    private static int FLocalComHeartBeatInterval = 30;
    private static string FLocalOutputTCPIp = "";
    private static bool FLocalTCPHeartBeatEnabled = false;
    private static int FLocalTCPHeartBeatInterval = 30;
    private static string FLocalTCPPort = "";
    private static string FInputFilter = "";
    private static bool FUseDataOverride = false;
    private static bool FOverrideReceiver = false;
    private static bool FOverrideLine = false;
    private static string FOutputReceiverNr = "";
    private static string FOutputLineNr = "";
    private static string FIPComUser = "";
    private static string FIPComPassword = "";
    private static bool FSendCrLf = false;
    private static string FSqlServer = "";
    private static string FSqlUser = "";
    private static string FSqlPass = "";
    private static bool FSendSignal = false;

    /// <summary>
    /// Each property locks Sync only for its own read or write, so two property reads in a row can
    /// straddle a concurrent Set. Get is the way to obtain a consistent view of all fields.
    /// </summary>
    public static string IPComIP
    {
      get { lock (Sync) { return FIPComIP; } }
      set { lock (Sync) { FIPComIP = value; } }
    }

    public static string IPComPort
    {
      get { lock (Sync) { return FIPComPort; } }
      set { lock (Sync) { FIPComPort = value; } }
    }

    public static bool LocalOutputEnabled
    {
      get { lock (Sync) { return FLocalOutputEnabled; } }
      set { lock (Sync) { FLocalOutputEnabled = value; } }
    }

    public static bool EnableLocalCom
    {
      get { lock (Sync) { return FEnableLocalCom; } }
      set { lock (Sync) { FEnableLocalCom = value; } }
    }

    public static bool EnableLocalTCP
    {
      get { lock (Sync) { return FEnableLocalTCP; } }
      set { lock (Sync) { FEnableLocalTCP = value; } }
    }

    public static string LocalComSettings
    {
      get { lock (Sync) { return FLocalComSettings; } }
      set { lock (Sync) { FLocalComSettings = value; } }
    }

    public static bool LocalComHeartBeatEnabled
    {
      get { lock (Sync) { return FLocalComHeartBeatEnabled; } }
      set { lock (Sync) { FLocalComHeartBeatEnabled = value; } }
    }

    public static int LocalComHeartBeatInterval
    {
      get { lock (Sync) { return FLocalComHeartBeatInterval; } }
      set { lock (Sync) { FLocalComHeartBeatInterval = value; } }
    }

    public static string LocalOutputTCPIp
    {
      get { lock (Sync) { return FLocalOutputTCPIp; } }
      set { lock (Sync) { FLocalOutputTCPIp = value; } }
    }

    public static bool LocalTCPHeartBeatEnabled
    {
      get { lock (Sync) { return FLocalTCPHeartBeatEnabled; } }
      set { lock (Sync) { FLocalTCPHeartBeatEnabled = value; } }
    }

    public static int LocalTCPHeartBeatInterval
    {
      get { lock (Sync) { return FLocalTCPHeartBeatInterval; } }
      set { lock (Sync) { FLocalTCPHeartBeatInterval = value; } }
    }

    public static string LocalTCPPort
    {
      get { lock (Sync) { return FLocalTCPPort; } }
      set { lock (Sync) { FLocalTCPPort = value; } }
    }

    public static string InputFilter
    {
      get { lock (Sync) { return FInputFilter; } }
      set { lock (Sync) { FInputFilter = value; } }
    }

    public static bool UseDataOverride
    {
      get { lock (Sync) { return FUseDataOverride; } }
      set { lock (Sync) { FUseDataOverride = value; } }
    }

    public static bool OverrideReceiver
    {
      get { lock (Sync) { return FOverrideReceiver; } }
      set { lock (Sync) { FOverrideReceiver = value; } }
    }

    public static bool OverrideLine
    {
      get { lock (Sync) { return FOverrideLine; } }
      set { lock (Sync) { FOverrideLine = value; } }
    }

    public static string OutputReceiverNr
    {
      get { lock (Sync) { return FOutputReceiverNr; } }
      set { lock (Sync) { FOutputReceiverNr = value; } }
    }

    public static string OutputLineNr
    {
      get { lock (Sync) { return FOutputLineNr; } }
      set { lock (Sync) { FOutputLineNr = value; } }
    }

    public static string IPComUser
    {
      get { lock (Sync) { return FIPComUser; } }
      set { lock (Sync) { FIPComUser = value; } }
    }

    public static string IPComPassword
    {
      get { lock (Sync) { return FIPComPassword; } }
      set { lock (Sync) { FIPComPassword = value; } }
    }
    
    public static bool SendCrLf
    {
      get { lock (Sync) { return FSendCrLf; } }
      set { lock (Sync) { FSendCrLf = value; } }
    }

    public static string SqlServer
    {
      get { lock (Sync) { return FSqlServer; } }
      set { lock (Sync) { FSqlServer = value; } }
    }

    public static string SqlUser
    {
      get { lock (Sync) { return FSqlUser; } }
      set { lock (Sync) { FSqlUser = value; } }
    }

    public static string SqlPass
    {
      get { lock (Sync) { return FSqlPass; } }
      set { lock (Sync) { FSqlPass = value; } }
    }

    public static bool SendSignal
    {
      get { lock (Sync) { return FSendSignal; } }
      set { lock (Sync) { FSendSignal = value; } }
    }

    /// <summary>
    /// Reads every field from HKLM. Values are assigned one by one, so an exception partway through
    /// leaves the earlier fields updated and the later ones at their previous values. The exception
    /// is then logged by the catch blocks below.
    /// </summary>
    public static void Load()
    {
      Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
      try
      {
        string path = @"Software\DRABEBEXOutput";
        using (RegistryKey nativeKey = rk.OpenSubKey(path))
        {
          // A null here means the native path is absent, and the Wow6432Node path is tried
          // instead. This first key is only a probe and is closed either way before the real open
          // below.
          if (nativeKey == null)
          {
            path = @"Software\Wow6432Node\DRABEBEXOutput";
          }
          else
          {
            nativeKey.Close();
          }
        }
        // If neither path exists, subKey is null, only the message below is logged, and all fields
        // keep their current values.
        using (RegistryKey subKey = rk.OpenSubKey(path))
        {
          if (subKey != null)
          {
            // The "as string" cast yields null when the stored value is not a string kind, e.g. a
            // DWORD. The property then holds null rather than the fallback.
            IPComIP = subKey.GetValue("IPComIP", "") as string;
            IPComPort = subKey.GetValue("IPComPort", "") as string;
            // Save stores bools through SetValue as REG_SZ "True" or "False". Convert.ToBoolean
            // parses that text back, e.g. "True" gives true, and it also accepts the bool fallback
            // when the value is missing.
            LocalOutputEnabled = Convert.ToBoolean(subKey.GetValue("LocalOutputEnabled", false));
            EnableLocalCom = Convert.ToBoolean(subKey.GetValue("EnableLocalCom", false));
            EnableLocalTCP = Convert.ToBoolean(subKey.GetValue("EnableLocalTCP", false));
            LocalComSettings = subKey.GetValue("localComSettings", "") as string;
            LocalComHeartBeatEnabled = Convert.ToBoolean(subKey.GetValue("localComHeartBeat", false));
            // Save stores ints as REG_DWORD, so an int reaches Convert.ToInt32 here. A non-numeric
            // string value would throw FormatException, which lands in the general catch.
            LocalComHeartBeatInterval = Convert.ToInt32(subKey.GetValue("localComHeartBeatInterval", 30));
            LocalOutputTCPIp = subKey.GetValue("localOutputTCP", "") as string;
            LocalTCPHeartBeatEnabled = Convert.ToBoolean(subKey.GetValue("localTCPHeartBeat", false));
            LocalTCPHeartBeatInterval = Convert.ToInt32(subKey.GetValue("localTCPHeartBeatInterval", 30));
            LocalTCPPort = subKey.GetValue("localTCPPort", "8760") as string;
            InputFilter = subKey.GetValue("inputFilter", "") as string;
            UseDataOverride = Convert.ToBoolean(subKey.GetValue("useDataOverride", false));
            OverrideReceiver = Convert.ToBoolean(subKey.GetValue("overrideReceiver", false));
            OverrideLine = Convert.ToBoolean(subKey.GetValue("overrideLine", false));
            OutputReceiverNr = subKey.GetValue("outputReceiverNr", "0") as string;
            OutputLineNr = subKey.GetValue("outputLineNr", "0") as string;
            IPComUser = subKey.GetValue("IPComUser", "") as string;
            IPComPassword = subKey.GetValue("IPComPassword", "") as string;
            SendCrLf = Convert.ToBoolean(subKey.GetValue("SendCrLf", false));
            SqlServer = subKey.GetValue("SqlServer", "") as string;
            SqlUser = subKey.GetValue("SqlUserName", "") as string;
            SqlPass = subKey.GetValue("SqlUserPassword", "") as string;
            SendSignal = Convert.ToBoolean(subKey.GetValue("SendSignal", false));
            subKey.Close();
          }
          else
          {
            Logger.DoLog("[Settings]", "Nustatymų nėra. Naudojami pagal nutylėjimą.");
          }
        }
      }
      catch (SecurityException e)
      {
        Logger.DoLog("[Settings]", "Klaida skaitant nustatymus. Vartotojas neturi teisių. " + e.Message);
      }
      catch (Exception e)
      {
        // Any failure, including a conversion error, ends the load here without rethrowing, so
        // callers cannot tell that the load was only partial.
        Logger.DoLog("[Settings]", "Klaida skaitant nustatymus.");
        Logger.DoLog("[Settings]", e.Message);
        if (e.InnerException != null)
        {
          Logger.DoLog("[Settings]", e.InnerException.Message);
        }
      }
    }


    /// <summary>
    /// Always writes to the native Software path, even when Load read from the Wow6432Node path.
    /// The key is created if missing. Failures are logged and not thrown, so Set's caller sees no
    /// error when saving fails.
    /// </summary>
    public static void Save()
    {
      Logger.DoLog("[Settings]", "Saugoma...");
      Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
      try
      {
        // This first open only checks that the key exists and creates it when it does not. The
        // writable handle used for the writes comes from the second open.
        using (RegistryKey subKey = rk.OpenSubKey(@"Software\DRABEBEXOutput", true))
        {
          if (subKey == null)
          {
            // The key returned by CreateSubKey is closed at once. The key is reopened writable below.
            rk.CreateSubKey(@"Software\DRABEBEXOutput")?.Close();
          }
        }
        using (RegistryKey subKey = rk.OpenSubKey(@"Software\DRABEBEXOutput", true))
        {
          if (subKey == null)
          {
            Logger.DoLog("[Settings]", "Nepavyko sukurti registro įrašo, todėl nustatymai išsaugoti nebus.");
            return;
          }
          // SetValue infers the registry kind from the object: ints become REG_DWORD, while
          // strings and bools become REG_SZ, bools as "True"/"False". A null string, possible
          // after Load's "as string" cast, makes SetValue throw. The general catch then logs it,
          // and the values after it are not written.
          subKey.SetValue("IPComIP", IPComIP);
          subKey.SetValue("IPComPort", IPComPort);
          subKey.SetValue("LocalOutputEnabled", LocalOutputEnabled);
          subKey.SetValue("EnableLocalCom", EnableLocalCom);
          subKey.SetValue("EnableLocalTCP", EnableLocalTCP);
          subKey.SetValue("localComSettings", LocalComSettings);
          subKey.SetValue("localComHeartBeat", LocalComHeartBeatEnabled);
          subKey.SetValue("localComHeartBeatInterval", LocalComHeartBeatInterval);
          subKey.SetValue("localOutputTCP", LocalOutputTCPIp);
          subKey.SetValue("localTCPHeartBeat", LocalTCPHeartBeatEnabled);
          subKey.SetValue("localTCPHeartBeatInterval", LocalTCPHeartBeatInterval);
          subKey.SetValue("localTCPPort", LocalTCPPort);
          subKey.SetValue("inputFilter", InputFilter);
          subKey.SetValue("useDataOverride", UseDataOverride);
          subKey.SetValue("overrideReceiver", OverrideReceiver);
          subKey.SetValue("overrideLine", OverrideLine);
          subKey.SetValue("outputReceiverNr", OutputReceiverNr);
          subKey.SetValue("outputLineNr", OutputLineNr);
          subKey.SetValue("IPComUser", IPComUser);
          subKey.SetValue("IPComPassword", IPComPassword);
          subKey.SetValue("SendCrLf", SendCrLf);
          subKey.SetValue("SqlServer", SqlServer);
          subKey.SetValue("SqlUserName", SqlUser);
          subKey.SetValue("SqlUserPassword", SqlPass);
          subKey.SetValue("SendSignal", SendSignal);
        }
        Logger.DoLog("[Settings]", "OK");
      }
      catch (SecurityException e)
      {
        Logger.DoLog("[Settings]", "Klaida rašant nustatymus. Vartotojas neturi teisių. " + e.Message);
      }
      catch (Exception e)
      {
        Logger.DoLog("[Settings]", "Klaida rašant nustatymus.");
        Logger.DoLog("[Settings]", e.Message);
        if (e.InnerException != null)
        {
          Logger.DoLog("[Settings]", e.InnerException.Message);
        }
      }
    }

    /// <summary>
    /// Produces exactly the "Yes" text that Set compares against, so Get's output can be fed back
    /// into Set.
    /// </summary>
    private static string BoolToYesNo(bool AValue)
    {
      if (!AValue)
      {
        return "No";
      }
      else
      {
        return "Yes";
      }
    }

    /// <summary>
    /// Builds one line of comma-separated Name=Value pairs whose names match those Set reads.
    /// IPComPassword and SqlPass are left out. ComN is derived here only, and Set ignores it.
    /// </summary>
    public static string Get()
    {
      lock (Sync)
      {
        System.Text.StringBuilder result = new System.Text.StringBuilder();
        // Fields are read directly here under Sync, so a concurrent Set is seen whole or not at
        // all.
        result.Append("Active="); result.Append(BoolToYesNo(FLocalOutputEnabled));
        result.Append(",");
        result.Append("OverrideData="); result.Append(BoolToYesNo(FUseDataOverride));
        result.Append(",");
        result.Append("UseCom="); result.Append(BoolToYesNo(FEnableLocalCom));
        result.Append(",");
        result.Append("UseTcp="); result.Append(BoolToYesNo(FEnableLocalTCP));
        result.Append(",");
        result.Append("UseReceiverNumber="); result.Append(BoolToYesNo(FOverrideReceiver));
        result.Append(",");
        result.Append("UseLineNumber="); result.Append(BoolToYesNo(FOverrideLine));
        result.Append(",");
        result.Append("SendComHb="); result.Append(BoolToYesNo(FLocalComHeartBeatEnabled));
        result.Append(",");
        result.Append("SendTcpHb="); result.Append(BoolToYesNo(FLocalTCPHeartBeatEnabled));
        result.Append(",");
        result.Append("ReceiverN="); result.Append(FOutputReceiverNr);
        result.Append(",");
        result.Append("LineN="); result.Append(FOutputLineNr);
        result.Append(",");
        // ComN is the part of the first ';'-separated item after "Port:". For example,
        // "Port:COM3;9600,N,8,1" gives "ComN=COM3,".
        if (!String.IsNullOrEmpty(FLocalComSettings))
        {
          string[] items = FLocalComSettings.Split(';');
          // When the settings text is non-empty but its first item lacks the "Port:" prefix, no
          // ComN pair is written at all, not even N/A.
          if ((items.Length > 0) && (items[0].StartsWith("Port:")))
          {
            result.Append("ComN="); result.Append(items[0].Substring("Port:".Length));
            result.Append(",");
          }

        } 
        else
        {
          result.Append("ComN="); result.Append("N/A");
          result.Append(",");
        }
        // Emitted verbatim. If it contains ',' or '=', Set cannot read it back intact, because Set
        // splits on those characters.
        result.Append("ComSettings="); result.Append(FLocalComSettings);
        result.Append(",");
        result.Append("ComHb="); result.Append(FLocalComHeartBeatInterval.ToString());
        result.Append(",");
        result.Append("TcpHb="); result.Append(FLocalTCPHeartBeatInterval.ToString());
        result.Append(",");
        result.Append("TcpIp="); result.Append(FLocalOutputTCPIp);
        result.Append(",");
        result.Append("TcpPort="); result.Append(FLocalTCPPort);
        result.Append(",");
        result.Append("IPCIp="); result.Append(FIPComIP);
        result.Append(",");
        result.Append("IPCPort="); result.Append(FIPComPort);
        result.Append(",");
        result.Append("IPCUser="); result.Append(FIPComUser);
        result.Append(",");
        result.Append("Filter="); result.Append(FInputFilter);
        result.Append(",");
        result.Append("SendCrLf="); result.Append(BoolToYesNo(FSendCrLf));
        result.Append(",");
        result.Append("db="); result.Append(FSqlServer);
        result.Append(",");
        result.Append("dbUser="); result.Append(FSqlUser);
        result.Append(",");
        result.Append("sendSignal="); result.Append(BoolToYesNo(FSendSignal));
        return result.ToString();
      }
    }

    /// <summary>
    /// Accepts Get's format, optionally prefixed with "SET_SETTINGS=". The string is parsed before
    /// taking the lock, and all fields are then applied and saved within a single lock. A null
    /// argument throws at the first call on it.
    /// </summary>
    public static void Set(string AValue)
    {
      // Only the prefix test looks at "SET_SETTINGS". The removal always cuts the length of the
      // text including '=', i.e. 13 characters.
      if (AValue.StartsWith("SET_SETTINGS"))
      {
        AValue = AValue.Substring("SET_SETTINGS=".Length);
      }
      // A pair is kept only if it splits into exactly two parts on '=', so "Filter=a=b" is
      // dropped. Keys are neither trimmed nor case-folded. Only trailing whitespace is trimmed
      // from values.
      string[] parts = AValue.Split(',');
      Dictionary<string, string> valuesDict = new Dictionary<string, string>();
      foreach (string part in parts)
      {
        string[] subparts = part.Split('=');
        if (subparts.Length == 2)
        {
          // A repeated key makes Dictionary.Add throw ArgumentException. This happens before the
          // lock is taken, so no field changes and nothing is saved.
          valuesDict.Add(subparts[0], subparts[1].TrimEnd());
        }
      }
      lock (Sync)
      {
        // For flags, only the exact value "Yes" sets true, so "yes" or "1" set false. A key absent
        // from the input leaves its field untouched.
        if (valuesDict.ContainsKey("Active")) FLocalOutputEnabled = valuesDict["Active"] == "Yes";
        if (valuesDict.ContainsKey("OverrideData")) FUseDataOverride = valuesDict["OverrideData"] == "Yes";
        if (valuesDict.ContainsKey("UseCom")) FEnableLocalCom = valuesDict["UseCom"] == "Yes";
        if (valuesDict.ContainsKey("UseTcp")) FEnableLocalTCP = valuesDict["UseTcp"] == "Yes";
        if (valuesDict.ContainsKey("UseReceiverNumber")) FOverrideReceiver = valuesDict["UseReceiverNumber"] == "Yes";
        if (valuesDict.ContainsKey("UseLineNumber")) FOverrideLine = valuesDict["UseLineNumber"] == "Yes";
        if (valuesDict.ContainsKey("SendComHb")) FLocalComHeartBeatEnabled = valuesDict["SendComHb"] == "Yes";
        if (valuesDict.ContainsKey("SendTcpHb")) FLocalTCPHeartBeatEnabled = valuesDict["SendTcpHb"] == "Yes";
        if (valuesDict.ContainsKey("ReceiverN")) FOutputReceiverNr = valuesDict["ReceiverN"];
        if (valuesDict.ContainsKey("LineN")) FOutputLineNr = valuesDict["LineN"];
        if (valuesDict.ContainsKey("ComSettings")) FLocalComSettings = valuesDict["ComSettings"];
        // A non-numeric or out-of-range value throws here while the lock is held. The fields
        // assigned above stay changed in memory, Save is skipped, and the exception reaches the
        // caller.
        if (valuesDict.ContainsKey("ComHb")) FLocalComHeartBeatInterval = Convert.ToInt32(valuesDict["ComHb"]);
        if (valuesDict.ContainsKey("TcpHb")) FLocalTCPHeartBeatInterval = Convert.ToInt32(valuesDict["TcpHb"]);
        if (valuesDict.ContainsKey("TcpIp")) FLocalOutputTCPIp = valuesDict["TcpIp"];
        if (valuesDict.ContainsKey("TcpPort")) FLocalTCPPort = valuesDict["TcpPort"];
        if (valuesDict.ContainsKey("IPCIp")) FIPComIP = valuesDict["IPCIp"];
        if (valuesDict.ContainsKey("IPCPort")) FIPComPort = valuesDict["IPCPort"];
        if (valuesDict.ContainsKey("IPCUser")) FIPComUser = valuesDict["IPCUser"];
        if (valuesDict.ContainsKey("Filter")) FInputFilter = valuesDict["Filter"];
        if (valuesDict.ContainsKey("SendCrLf")) FSendCrLf = valuesDict["SendCrLf"] == "Yes";
        // IPCPass and dbPass are accepted here, but Get never emits them, so passwords change only
        // when the sender supplies them explicitly.
        if (valuesDict.ContainsKey("IPCPass")) FIPComPassword = valuesDict["IPCPass"];
        if (valuesDict.ContainsKey("db")) FSqlServer = valuesDict["db"];
        if (valuesDict.ContainsKey("dbUser")) FSqlUser = valuesDict["dbUser"];
        if (valuesDict.ContainsKey("dbPass")) FSqlPass = valuesDict["dbPass"];
        if (valuesDict.ContainsKey("sendSignal")) FSendSignal = valuesDict["sendSignal"] == "Yes";
        // Runs while Sync is still held, so every other property access waits until the registry
        // writes finish.
        Settings.Save();
      }
    }
  }
}
