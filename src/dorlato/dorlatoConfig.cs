using System;
using System.Drawing;
using Microsoft.Win32;

namespace dorlato
{
    /// <summary>
    /// a simple class to read an store data in the registry
    /// </summary>
    public class dorlatoConfig
    {
        private string gsRootKey;
        /// <summary>
        /// Reopened and closed by every call, so no key stays open between calls.
        /// </summary>
        private RegistryKey gxConfigRoot;

        /// <summary>
        /// creates a configuration class instance for a specified application
        /// path=HKEY_CURRENT_USER/Software/"Company"/"YourProgram"
        /// </summary>
        /// <param name="sConfigKeyName"></param>
        public dorlatoConfig(string sConfigKeyName)
        {
            // Instances built with the same name read and write the same subkey under
            // HKEY_CURRENT_USER\Software.
            gsRootKey = @"Software\dorlato GmbH\" + sConfigKeyName;
        }

        /// <summary>
        /// sets a string value
        /// </summary>
        /// <param name="sName">variable name</param>
        /// <param name="sValue">value</param>
        /// <returns>true if successful</returns>
        public bool SetValue(string sName, string sValue)
        {
            // CreateSubKey opens the key or creates it, so the first write needs no setup.
            gxConfigRoot = Registry.CurrentUser.CreateSubKey(gsRootKey);
            if (gxConfigRoot != null)
            {
                gxConfigRoot.SetValue(sName, sValue);
                gxConfigRoot.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// sets an int value
        /// </summary>
        /// <param name="sName">variable name</param>
        /// <param name="nValue">value</param>
        /// <returns>true if successful</returns>
        public bool SetValue(string sName, int nValue)
        {
            gxConfigRoot = Registry.CurrentUser.CreateSubKey(gsRootKey);
            if (gxConfigRoot != null)
            {
                // Stored as a DWORD, the form GetValue(string, int) casts back to int.
                gxConfigRoot.SetValue(sName, nValue);
                gxConfigRoot.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// sets an bol value
        /// </summary>
        /// <param name="sName">variable name</param>
        /// <param name="yValue">value</param>
        /// <returns>true if successful</returns>
        public bool SetValue(string sName, bool yValue)
        {
            gxConfigRoot = Registry.CurrentUser.CreateSubKey(gsRootKey);
            if (gxConfigRoot != null)
            {
                // Stored as a DWORD 1 or 0 so the bool reader can cast it to int.
                if (yValue)
                    gxConfigRoot.SetValue(sName, 1);
                else 
                    gxConfigRoot.SetValue(sName, 0);
                gxConfigRoot.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// sets a date/time value
        /// </summary>
        /// <param name="sName">variable name</param>
        /// <param name="dtValue">value</param>
        /// <returns>true if successful</returns>
        public bool SetValue(string sName, DateTime dtValue)
        {
            // Stored as the tick count in text, e.g. 10000000 ticks (one second) becomes
            // "10000000"; the DateTimeKind is not kept.
            return SetValue(sName, dtValue.Ticks.ToString());
        }

        /// <summary>
        /// sets a System.Drawing.Point value
        /// </summary>
        /// <param name="sName">variable name</param>
        /// <param name="ptValue">value</param>
        /// <returns>true if successful</returns>
        public bool SetValue(string sName, Point ptValue)
        {
            // Stored as "X,Y" text, e.g. Point(10, -5) becomes "10,-5".
            return SetValue(sName, ptValue.X.ToString() + "," + ptValue.Y.ToString());
        }


        /// <summary>
        /// gets a string value
        /// </summary>
        /// <param name="sName">variable name</param>
        /// <param name="sDefault">default value</param>
        /// <returns>value from registry or sDefault if variable not found</returns>
        public string GetValue(string sName, string sDefault)
        {
            // Reads also go through CreateSubKey, so reading creates the key if it is missing.
            gxConfigRoot = Registry.CurrentUser.CreateSubKey(gsRootKey);
            if (gxConfigRoot != null)
            {
                // The value must have been written as a string; a stored value of another type
                // makes this cast throw.
                string sValue = (string)gxConfigRoot.GetValue(sName, sDefault);
                gxConfigRoot.Close();
                return sValue;
            }
            return sDefault;
        }


        /// <summary>
        /// gets an int value
        /// </summary>
        /// <param name="sName">variable name</param>
        /// <param name="nDefault">default value</param>
        /// <returns>value from registry or nDefault if variable not found</returns>
        public int GetValue(string sName, int nDefault)
        {
            gxConfigRoot = Registry.CurrentUser.CreateSubKey(gsRootKey);
            if (gxConfigRoot != null)
            {
                // The value must be a DWORD, or the cast throws.
                int nValue = (int)gxConfigRoot.GetValue(sName, nDefault);
                gxConfigRoot.Close();
                return nValue;
            }
            return nDefault;
        }

        /// <summary>
        /// gets an bool value
        /// </summary>
        /// <param name="sName">variable name</param>
        /// <param name="yDefault">default value</param>
        /// <returns>value from registry or yDefault if variable not found</returns>
        public bool GetValue(string sName, bool yDefault)
        {
            gxConfigRoot = Registry.CurrentUser.CreateSubKey(gsRootKey);
            if (gxConfigRoot != null)
            {
                int nValue = 0;
                // The default is passed as 1 or 0 so a missing value follows yDefault; any nonzero
                // stored number reads as true.
                if (yDefault)
                    nValue = (int)gxConfigRoot.GetValue(sName, 1);
                else
                    nValue = (int)gxConfigRoot.GetValue(sName, 0);
                gxConfigRoot.Close();
                if (nValue == 0) 
                    return false; 
                return true;
            }
            return yDefault;
        }

        /// <summary>
        /// gets a date/time value
        /// </summary>
        /// <param name="sName">variable name</param>
        /// <param name="dtDefault">default value</param>
        /// <returns>value from registry or dtDefault if variable not found</returns>
        public DateTime GetValue(string sName, DateTime dtDefault)
        {
            gxConfigRoot = Registry.CurrentUser.CreateSubKey(gsRootKey);
            if (gxConfigRoot != null)
            {
                // A missing value falls back to the default's tick text; text that is not a whole
                // number makes Convert.ToInt64 throw.
                string sValue = (string)gxConfigRoot.GetValue(sName, dtDefault.Ticks.ToString());
                gxConfigRoot.Close();
                return new DateTime(Convert.ToInt64(sValue));
            }
            return dtDefault;
        }


        /// <summary>
        /// gets a System.Drawing.Point value
        /// </summary>
        /// <param name="sName">variable name</param>
        /// <param name="ptDefault">default value</param>
        /// <returns>value from registry or ptDefault if variable not found</returns>
        public Point GetValue(string sName, Point ptDefault)
        {
            gxConfigRoot = Registry.CurrentUser.CreateSubKey(gsRootKey);
            if (gxConfigRoot != null)
            {
                string sValue = (string)gxConfigRoot.GetValue(sName, ptDefault.X.ToString() + "," + ptDefault.Y.ToString());
                gxConfigRoot.Close();
                // "10,-5" splits into two parts and gives Point(10, -5); any other number of parts
                // gives ptDefault, and a non-numeric part makes Convert.ToInt32 throw.
                string[] sValues = sValue.Split(',');
                if (sValues.Length == 2)
                    return new Point(Convert.ToInt32(sValues[0]), Convert.ToInt32(sValues[1]));
                else
                    return ptDefault;
            }
            return ptDefault;
        }

    }
}
