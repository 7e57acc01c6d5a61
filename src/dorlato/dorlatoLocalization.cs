using System;
using System.Collections;
using System.Reflection;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace dorlato
{
    public class dorlatoLocalization
    {
        //////////////////////////////////////////////////
        // Procedure: ReadResAsString
        // Version: 1.0.0
        // Parameters:
        //  resStream: Stream value, stream of the resource file
        // Return: String value
        // Description: Reads a text resource stream and returns it as a UTF-8 string value.
        //////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////
        private static string ReadResAsString(Stream resStream)
        {
            byte[] bytes = new byte[resStream.Length];
            resStream.Read(bytes, 0, (int)resStream.Length);
            return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }
        //////////////////////////////////////////////////
        // Procedure: ReadTextUntil
        // Version: 1.0.0
        // Parameters:
        //  text: String parameter, whole text
        // Return: String value
        // Description: [Private procedure], Reads a text section up to the given character, skipping whitespace.
        //////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////
        private static string ReadTextUntil(string text, ref int i, char cUntilChar)
        {
            // Whitespace is dropped everywhere in the token, so "my key =" yields "mykey". Without
            // the delimiter, reading runs to the end of the text.
            StringBuilder xSb = new StringBuilder();
            char c;
            while (i < text.Length)
            {
                c = text[i];
                if (c == cUntilChar)
                {
                    i++;
                    break;
                }
                else if (!char.IsWhiteSpace(c))
                    xSb.Append(c);
                i++;
            };
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            return xSb.ToString();
        }
        //////////////////////////////////////////////////
        // Procedure: ReadStringArray
        // Version: 1.0.0
        // Parameters:
        //  text: String parameter, whole text
        // Return: String array
        // Description: [Private procedure], Reads a text array. 
        //////////////////////////////////////////////////
        private static string[] ReadStringArray(string text, ref int i)
        {
            ArrayList list = new ArrayList();
            // Everything before the first quote, including commas and line breaks, is skipped; an
            // empty array stops at its closing brace.
            while (i < text.Length)
            {
                if (text[i] == '"' || text[i] == '}')
                    break;
                i++;
            }
            while (i < text.Length)
            {
                if (text[i] == '"')
                {
                    i++;
                    list.Add(ReadStringValue(text, ref i));
                }
                if (i < text.Length && text[i] == '}')
                {
                    i++;
                    break;
                }
                // This step skips the one separator character, such as a comma, that follows each
                // item.
                i++;
            }
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            // Passing the string type makes ToArray produce a real string[]. The "is String[]"
            // checks in GetArray and LocalizeObject depend on this.
            return (string[])list.ToArray("".GetType());
        }
        //////////////////////////////////////////////////
        // Procedure: ReadStringValue
        // Version: 1.0.0
        // Parameters:
        //  text: string parameter, whole text
        // Return: String value
        // Description: [Private procedure], Reads a text value. 
        //////////////////////////////////////////////////
        private static string ReadStringValue(string text, ref int i)
        {
            StringBuilder xSb = new StringBuilder(64);
            char c, cEscaped;
            while (i < text.Length)
            {
                c = text[i];
                if (c == '"')
                {
                    i++;
                    break;
                }
                else if (c == '\\')
                {
                    i++;
                    if (i >= text.Length)
                        break;
                    cEscaped = text[i];
                    // "\n" becomes CRLF and "\r" is dropped. Any other escaped character is kept
                    // literally, so \" gives a quote and \\ gives a backslash.
                    switch (cEscaped)
                    {
                        case 'r': break;
                        case 'n':
                            xSb.Append("\r\n");
                            break;
                        default:
                            xSb.Append(cEscaped);
                            break;
                    }
                }
                else
                    xSb.Append(c);
                i++;
            }
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            // A "+" after the closing quote joins the next quoted literal. For example, "ab" +
            // "cd" gives "abcd". This recursion allows any number of parts.
            if (i < text.Length && text[i] == '+')
            {
                while (i < text.Length && text[i] != '"')
                    i++;
                i++;
                if (i < text.Length)
                    xSb.Append(ReadStringValue(text, ref i));
            }
            return xSb.ToString();
        }
        //////////////////////////////////////////////////
        // Procedure: LoadTextResources
        // Version: 1.0.0
        // Parameters:
        //  sLanguage: string parameter, language to load
        // Return: None
        // Description: Reads a text resource. Needs to be called before reading any text.
        //              Tries to read "language.txt" text resource. If not available the "en" is loaded.
        //////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////
        static bool gyTextsLoaded = false;
        static Hashtable gxSection = new Hashtable();
        /////////////////////////////////////////////////////////////////////
        public static void LoadTextResources(String sLanguage)
        {
            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            Stream stream;

            // Texts load only once. Later calls with another language are ignored until the
            // process restarts.
            if (gyTextsLoaded)
                return;

            // The resource name is the assembly name plus ".localization.<language>.txt", with
            // "en" as the fallback. If neither exists, gyTextsLoaded stays false, so a later call
            // tries again.
            stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".localization." + sLanguage + ".txt");
            if (stream == null)
                stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".localization.en.txt");
            if (stream != null)
            {
                String str = ReadResAsString(stream);
                stream.Close();
                gxSection.Clear();
                Hashtable hash = null, pHash = null;
                String sSection = "";
                // Characters before the first "[section]" header are skipped one by one through
                // the else branch below. This also passes over a leading byte-order mark that
                // UTF-8 decoding may leave in the text.
                for (int i = 0; i < str.Length; )
                {
                    char c = str[i];
                    if (c == '[')
                    {
                        i++;
                        sSection = ReadTextUntil(str, ref i, ']');
                        hash = new Hashtable();
                        // Hashtable.Add throws on a duplicate key, so each section name must be
                        // unique. The same applies to each key within a section below.
                        gxSection.Add(sSection, hash);
                        // An empty section is followed straight by another header, so control
                        // loops back to the header branch.
                        if (i < str.Length && str[i] == '[')
                            continue;
                    }
                    if (hash != null && i < str.Length)
                    {
                        String sName = ReadTextUntil(str, ref i, '=');
                        if (sName.Length == 0)
                        {
                            // A blank name, such as one caused by a stray "=", is skipped one
                            // character at a time.
                            i++;
                            continue;
                        }
                        pHash = null;
                        // A key with one dot, such as "button1.Text", goes into a nested table
                        // under "button1" with the key "Text". A key with two or more dots is
                        // stored whole under its full name.
                        if (sName.IndexOf('.') >= 0)
                        {
                            String[] sNameParts = sName.Split('.');
                            if (sNameParts.Length == 2)
                            {
                                pHash = hash;
                                if (hash.ContainsKey(sNameParts[0]))
                                {
                                    // The cast expects a table here. A name used as a dotted
                                    // prefix therefore must not also appear as a plain key in the
                                    // same section.
                                    hash = (Hashtable)hash[sNameParts[0]];
                                }
                                else
                                {
                                    hash = new Hashtable();
                                    pHash.Add(sNameParts[0], hash);
                                }
                                sName = sNameParts[1];
                            }
                        }

                        // A value that starts with neither "{" nor a quote stores nothing. Parsing
                        // resumes at the current character.
                        if (i < str.Length && str[i] == '{')
                        {
                            i++;
                            hash.Add(sName, ReadStringArray(str, ref i));
                        }
                        else if (i < str.Length && str[i] == '"')
                        {
                            i++;
                            hash.Add(sName, ReadStringValue(str, ref i));
                        }
                        // The nested table is swapped in only for this one entry. The section
                        // table is restored so the next key lands at section level.
                        if (pHash != null)
                            hash = pHash;
                    }
                    else
                        i++;
                }
                gyTextsLoaded = true;
            }
        }
        //////////////////////////////////////////////////
        // Procedure: Get
        // Version: 1.0.0
        // Parameters:
        //  section: string parameter
        //  key: string parameter
        // Return: String value
        // Description: Returns a text from a specified section.
        //////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////
        public static String Get(String section, String key)
        {
            Hashtable hash;
            String text;

            hash = (Hashtable)gxSection[section];
            if (hash != null)
            {
                if (key.IndexOf('.') >= 0)
                {
                    String[] sKey = key.Split('.');
                    if (sKey.Length == 2)
                    {
                        hash = (Hashtable)hash[sKey[0]];
                        key = sKey[1];
                    }
                }
                if (hash != null)
                {
                    text = (String)hash[key];
                    if (text != null)
                        return text;
                }
            }
            // A missing section or key returns an empty string, never null.
            return "";
        }
        //////////////////////////////////////////////////
        // Procedure: Get
        // Version: 1.0.0
        // Parameters:
        //  key: string parameter
        // Return: String value
        // Description: Returns a text from "main" section.
        //////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////
        public static String Get(String key)
        {
            return dorlatoLocalization.Get("main", key);
        }
        //////////////////////////////////////////////////
        // Procedure: GetArray
        // Version: 1.0.0
        // Parameters:
        //  section: string parameter
        //  key: string parameter
        // Return: String array
        // Description: Returns a text array from a specified section.
        //////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////
        public static String[] GetArray(String section, String key)
        {
            Hashtable hash;
            Object obj;

            // Dotted keys are not resolved here. A key holding a single text also yields the empty
            // array.
            hash = (Hashtable)gxSection[section];
            if (hash != null)
            {
                obj = hash[key];
                if (obj != null)
                    if (obj is String[])
                        return (String[])obj;
            }
            return new String[0];
        }
        //////////////////////////////////////////////////
        // Procedure: GetArray
        // Version: 1.0.0
        // Parameters:
        //  key: string parameter
        // Return: String array
        // Description: Returns a text array from "main" section.
        //////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////
        public static String[] GetArray(String key)
        {
            return dorlatoLocalization.GetArray("main", key);
        }
        //////////////////////////////////////////////////
        // Procedure: LocalizeSubObject
        // Version: 1.0.0
        // Parameters:
        //  xTarget: Object parameter
        //  xSection: Hashtable parameter
        // Return: None
        // Description: [Private procedure]
        //////////////////////////////////////////////////
        /////////////////////////////////////////////////////////////////////
        private static void LocalizeSubObject(Object xTarget, Hashtable xSection)
        {
            System.Type type;

            type = xTarget.GetType();
            // Only public properties with exactly the key's name are set. Each receives the stored
            // text, so the target property must accept a string.
            foreach (Object obj in xSection.Keys)
            {
                String name = (String)obj;
                PropertyInfo prop = type.GetProperty(name);
                if (prop != null)
                    prop.SetValue(xTarget, xSection[name], null);
            }
        }
        //////////////////////////////////////////////////
        // Procedure: LocalizeObject
        // Version: 1.0.0
        // Parameters:
        //  xTarget: Object parameter
        // Return: None
        // Description: Searches the special section for parameters and assignes the localized text.
        //              The object name is the section name, and the parameter name
        //              is the same as in object.
        // For example - a form1 object has a parameter textBox1, which is type of Textbox, and label1 which is type of Label.
        // The section name must be "form1" and can contain following parameters:
        // form1="main form title" textBox1="textbox init text" label1="hello"
        // That text resource is loaded and this function is called as: LocalizeObject(this).
        //////////////////////////////////////////////////
        public static void LocalizeObject(Object xTarget)
        {
            Hashtable xSection;
            FieldInfo[] axFields;
            Object xFieldValue, xEntry;
            String name, sTypeName;

            // The section is looked up by the runtime type name, not by the control's Name
            // property.
            xSection = (Hashtable)gxSection[xTarget.GetType().Name];
            if (xSection == null)
                return;
            // The window caption comes from the key equal to the type name. If that key is
            // missing, the cast yields null and the caption is set to null.
            if (xTarget is Control)
                ((Control)xTarget).Text = (String)xSection[xTarget.GetType().Name];

            // Without BindingFlags.Public, only non-public fields are visited, for example the
            // designer-generated control fields. The key lookup below is case-sensitive.
            axFields = xTarget.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.IgnoreCase);
            foreach (FieldInfo field in axFields)
            {
                xFieldValue = field.GetValue(xTarget);
                name = field.Name;
                if (xSection.ContainsKey(name))
                {
                    // Null string and string[] fields are still filled in. Null fields of any
                    // other type are skipped, because there is no object to set a caption on.
                    if (xFieldValue == null)
                    {
                        sTypeName = field.FieldType.Name.ToLower();
                        if (sTypeName == "string")
                            xFieldValue = "";
                        else if (sTypeName == "string[]")
                        {
                            xFieldValue = new String[0];
                        }
                        else
                            continue;
                    }

                    xEntry = xSection[name];
                    // String fields receive the stored value as is. A dotted entry is checked
                    // before the MenuItem and Control cases, so "button1.Text" style entries take
                    // priority over a plain caption.
                    if (xFieldValue is String || xFieldValue is String[])
                        field.SetValue(xTarget, xSection[name]);
                    else if (xEntry is Hashtable)
                        LocalizeSubObject(xFieldValue, (Hashtable)xEntry);
                    else if (xFieldValue is MenuItem)
                        ((MenuItem)xFieldValue).Text = (String)xSection[name];
                    else if (xFieldValue is Control)
                        ((Control)xFieldValue).Text = (String)xSection[name];
                }
            }
        }
    }
}
