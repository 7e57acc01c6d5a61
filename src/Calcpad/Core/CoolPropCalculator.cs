/*
 * Exposes functions from the native CoolProp thermophysical-property library as calculator
 * functions whose names start with "CP.". A caller checks a name with IsFunction, gets its index
 * from FunctionIndex and checks the argument count with IsValidParameterCount before calling
 * Evaluate. Evaluate sends the index to one wrapper per native entry point. Each wrapper turns
 * calculator values into text and SI numbers, using the unit tables in Units to convert inputs and
 * to give outputs their units. It then calls Native and turns a failure code or a non-finite
 * result into an exception that carries the library's own error text. Every native call, including
 * the follow-up error-text query, runs under the one shared CallLock.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Calcpad.Core
{
    internal static class CoolPropCalculator
    {
        /// <summary>
        /// Only names with this ordinal prefix are looked up in FunctionIndex.
        /// </summary>
        internal const string Prefix = "CP.";
        /// <summary>
        /// Size in bytes of each buffer that receives text from the native library, and of the
        /// input buffer for the information key.
        /// </summary>
        private const int BufferSize = 65536;

        /// <summary>
        /// The cheap prefix test rejects ordinary names before the dictionary lookup. Both checks
        /// are case-sensitive, so "cp.Props" is not a match.
        /// </summary>
        internal static bool IsFunction(string name) =>
            name.StartsWith(Prefix, StringComparison.Ordinal)
            && FunctionIndex.ContainsKey(name);

        /// <summary>
        /// The index must come from FunctionIndex (0 to 10). Any other index is outside
        /// ParameterCounts and throws IndexOutOfRangeException.
        /// </summary>
        internal static bool IsValidParameterCount(long index, int count) =>
            ParameterCounts[index] == count;

        /// <summary>
        /// Wrappers read arguments by fixed position, so a must already hold the count from
        /// ParameterCounts for this index.
        /// </summary>
        internal static Value Evaluate(long index, Value[] a)
        {
            // The readable name is resolved first so that every error message below can name the
            // function the user called.
            var name = GetName(index);

            try
            {
                // The scope releases the lock when the block exits, even by exception. Because
                // MakeResult and ThrowError read the library's error text inside this block, the
                // text read belongs to this call and not to a call made on another thread.
                using (CallLock.EnterScope())
                {
                    // These case numbers must match the values in FunctionIndex and the positions
                    // in ParameterCounts.
                    return index switch
                    {
                        0L => Props(name, a),
                        1L => Props1(name, a),
                        2L => HAProps(name, a),
                        3L => Phase(name, a),
                        4L => SaturationAncillary(name, a),
                        5L => GetFluidParamString(name, a),
                        6L => GetGlobalParamString(name, a),
                        7L => GetParamIndex(name, a),
                        8L => GetParameterInformationString(name, a),
                        9L => SetReferenceStateD(name, a),
                        10L => SetReferenceStateS(name, a),
                        _ => throw Exceptions.InvalidFunction(name)
                    };
                }
            }
            catch (Exception ex) when (ex is
                DllNotFoundException or
                BadImageFormatException)
            {
                // A missing library file or one built for another architecture surfaces here, on
                // the first native call. The message names the platform's file name.
                throw Exceptions.CoolPropNotFound(LibraryFileName);
            }
            catch (EntryPointNotFoundException ex)
            {
                // A library that loads but lacks the requested export is reported as an error of
                // the called function. Other exceptions, including the calculator's own, pass
                // through unchanged.
                throw Exceptions.CoolPropError(name, ex.Message);
            }
        }

        /// <summary>
        /// Does a reverse lookup by linear scan over the eleven entries. An unknown index falls
        /// back to its digits, so 42 gives "42".
        /// </summary>
        private static string GetName(long index)
        {
            foreach (var item in FunctionIndex)
                if (item.Value == index)
                    return item.Key;

            return index.ToString();
        }

        /// <summary>
        /// Used only in the not-found message. The DllImport name "CoolProp" is resolved by the
        /// runtime, which probes the usual platform prefix and extension.
        /// </summary>
        private static string LibraryFileName =>
            OperatingSystem.IsWindows()
                ? "CoolProp.dll"
                : OperatingSystem.IsMacOS()
                    ? "libCoolProp.dylib"
                    : "libCoolProp.so";

        /// <summary>
        /// Arguments are (output, input1, value1, input2, value2, fluid). Each value is converted
        /// to the SI unit that the table gives for the input name just before it. For example, with
        /// input1 "T", a value given in a consistent temperature unit is converted to K.
        /// </summary>
        private static Value Props(string name, Value[] a)
        {
            var output = GetString(a, 0, name);
            var input1 = GetString(a, 1, name);
            var value1 = GetNumber(a, 2, name, Units.Find(input1));
            var input2 = GetString(a, 3, name);
            var value2 = GetNumber(a, 4, name, Units.Find(input2));
            var fluidName = GetString(a, 5, name);
            var result = Native.PropsSI(
                output,
                input1,
                value1,
                input2,
                value2,
                fluidName
            );

            // An output name missing from the table yields null units, so the number is returned
            // without units.
            return MakeResult(
                name,
                result,
                Units.Find(output)
            );
        }

        /// <summary>
        /// Arguments are (fluid, output), in the reverse order of the other property calls.
        /// </summary>
        private static Value Props1(string name, Value[] a)
        {
            var fluidName = GetString(a, 0, name);
            var output = GetString(a, 1, name);
            var result = Native.Props1SI(fluidName, output);

            // If the output name has no table entry, the fluid argument's name is tried next. This
            // way a property name placed in either slot still picks up its unit.
            return MakeResult(
                name,
                result,
                Units.Find(output) ?? Units.Find(fluidName)
            );
        }

        /// <summary>
        /// Uses the humid-air table, whose keys differ from the fluid table. There "D" is a
        /// dew-point temperature in K, but in the fluid table "D" is a density in kg/m^3.
        /// </summary>
        private static Value HAProps(string name, Value[] a)
        {
            var output = GetString(a, 0, name);
            var input1 = GetString(a, 1, name);
            var value1 = GetNumber(a, 2, name, Units.FindHA(input1));
            var input2 = GetString(a, 3, name);
            var value2 = GetNumber(a, 4, name, Units.FindHA(input2));
            var input3 = GetString(a, 5, name);
            var value3 = GetNumber(a, 6, name, Units.FindHA(input3));

            var result = Native.HAPropsSI(
                output,
                input1,
                value1,
                input2,
                value2,
                input3,
                value3
            );

            return MakeResult(
                name,
                result,
                Units.FindHA(output)
            );
        }

        /// <summary>
        /// Returns the phase as text. The library writes a NUL-terminated string into the buffer
        /// and returns 1 on success.
        /// </summary>
        private static Value Phase(string name, Value[] a)
        {
            var input1 = GetString(a, 0, name);
            var value1 = GetNumber(a, 1, name, Units.Find(input1));
            var input2 = GetString(a, 2, name);
            var value2 = GetNumber(a, 3, name, Units.Find(input2));
            var fluidName = GetString(a, 4, name);
            var buffer = new byte[BufferSize];
            var result = Native.PhaseSI(
                input1,
                value1,
                input2,
                value2,
                fluidName,
                buffer,
                buffer.Length
            );

            return MakeStringResult(name, result.Value == 1, buffer);
        }

        /// <summary>
        /// Arguments are (fluid, output, Q, input, value). Q is read with no target unit, so it
        /// accepts only a plain number or a dimensionless unit.
        /// </summary>
        private static Value SaturationAncillary(string name, Value[] a)
        {
            var fluidName = GetString(a, 0, name);
            var output = GetString(a, 1, name);
            var Q = GetNumber(a, 2, name);

            // Q must be exactly 0 or 1, so the int cast below never truncates. A value such as 0.5
            // is rejected here.
            if (Q != 0 && Q != 1)
                throw Exceptions.InvalidArgument(Q.ToString(CultureInfo.InvariantCulture));

            var input = GetString(a, 3, name);
            var value = GetNumber(a, 4, name, Units.Find(input));
            var result = Native.saturation_ancillary(
                fluidName,
                output,
                (int)Q,
                input,
                value
            );

            return MakeResult(
                name,
                result,
                Units.Find(output)
            );
        }

        /// <summary>
        /// Arguments are (fluid, param). The text result goes through the same buffer, status-code
        /// and error path as Phase.
        /// </summary>
        private static Value GetFluidParamString(string name, Value[] a)
        {
            var fluid = GetString(a, 0, name);
            var param = GetString(a, 1, name);
            var buffer = new byte[BufferSize];
            var result = Native.get_fluid_param_string(
                fluid,
                param,
                buffer,
                buffer.Length
            );

            return MakeStringResult(name, result.Value == 1, buffer);
        }

        /// <summary>
        /// Takes one argument, the global parameter name. GetErrorString uses this same native call
        /// with "errstring".
        /// </summary>
        private static Value GetGlobalParamString(string name, Value[] a)
        {
            var param = GetString(a, 0, name);
            var buffer = new byte[BufferSize];
            var result = Native.get_global_param_string(
                param,
                buffer,
                buffer.Length
            );

            return MakeStringResult(name, result.Value == 1, buffer);
        }

        /// <summary>
        /// A negative index means the library did not recognize the name. Otherwise the index is
        /// returned as a plain unitless number.
        /// </summary>
        private static Value GetParamIndex(string name, Value[] a)
        {
            var paramName = GetString(a, 0, name);
            var result = Native.get_param_index(paramName).Value;

            if (result < 0)
                ThrowError(name);

            return new Value((double)result);
        }

        /// <summary>
        /// The buffer is used twice. It first carries the NUL-terminated UTF-8 information key into
        /// the library, and the library then writes the answer over it.
        /// </summary>
        private static Value GetParameterInformationString(string name, Value[] a)
        {
            var paramName = GetString(a, 0, name);
            var infoKey = GetString(a, 1, name);
            var buffer = new byte[BufferSize];
            var count = Encoding.UTF8.GetBytes(infoKey, buffer);

            // A key that fills the whole buffer leaves no room for its terminating zero, so it is
            // rejected.
            if (count >= buffer.Length)
                throw Exceptions.InvalidArgument(infoKey);

            buffer[count] = 0;

            var result = Native.get_parameter_information_string(
                paramName,
                buffer,
                buffer.Length
            );

            return MakeStringResult(name, result.Value == 1, buffer);
        }

        /// <summary>
        /// Arguments are (fluid, T, rho, h, s), converted to K, mol/m^3, J/mol and J/(mol*K)
        /// through the fluid table's entries for those names.
        /// </summary>
        private static Value SetReferenceStateD(string name, Value[] a)
        {
            var fluid = GetString(a, 0, name);
            var T = GetNumber(a, 1, name, Units.Find("T"));
            var rho = GetNumber(a, 2, name, Units.Find("Dmolar"));
            var h = GetNumber(a, 3, name, Units.Find("Hmolar"));
            var s = GetNumber(a, 4, name, Units.Find("Smolar"));
            var result = Native.set_reference_stateD(
                fluid,
                T,
                rho,
                h,
                s
            );

            // The library returns 1 on success, and any other value is reported with its error
            // text.
            if (result != 1)
            {
                ThrowError(name);
            }

            // On success the function returns the number 1, because there is no property value to
            // give back.
            return Value.RealOne;
        }

        /// <summary>
        /// Arguments are (fluid, state). Both are passed as text, and the same success code of 1 is
        /// checked.
        /// </summary>
        private static Value SetReferenceStateS(string name, Value[] a)
        {
            var fluid = GetString(a, 0, name);
            var state = GetString(a, 1, name);
            var result = Native.set_reference_stateS(
                fluid,
                state
            );

            if (result != 1)
                ThrowError(name);

            return Value.RealOne;
        }

        /// <summary>
        /// The argument position in the message is 1-based, so index 0 is reported as argument 1.
        /// </summary>
        private static string GetString(Value[] a, int i, string name)
        {
            var arg = a[i];

            if (!arg.IsText)
                throw Exceptions.CoolPropArgumentMustBeString(name, i + 1);

            return arg.Text;
        }

        /// <summary>
        /// Turns a real calculator value into a plain number in the unit si. Text and complex
        /// values are rejected.
        /// </summary>
        private static double GetNumber(Value[] a, int i, string name, Unit? si = null)
        {
            var arg = a[i];

            if (arg.IsText || !arg.IsReal)
                throw Exceptions.InvalidArgument(arg.ToString());

            var number = arg.Re;
            var units = arg.Units;

            // A number without units is taken to be already in SI and is passed through unchanged.
            if (units is null)
                return number;

            // With no target unit, only dimensionless units are accepted. They are reduced to a
            // plain number by their factor.
            if (si is null)
            {
                if (units.IsDimensionless)
                    return number * units.GetDimensionlessFactor();
            }
            else if (units.IsConsistent(si))
            {
                // For consistent units, multiplying by the conversion factor scales the value.
                // Temperatures also need the offset added below, because scales such as Celsius
                // differ from kelvin by more than a factor.
                number *= units.ConvertTo(si);

                if (si.IsTemp)
                    number += Unit.GetTempUnitsDelta(units.Text, si.Text);

                return number;
            }

            // Reached for units that do not match si, and for dimensional units when si is null.
            // In that case the expected unit is passed to GetText as null.
            throw Exceptions.InconsistentUnits(
                Unit.GetText(units),
                Unit.GetText(si)
            );
        }

        /// <summary>
        /// Infinity is always an error. NaN is an error only when the library also reports error
        /// text. A NaN with no error text is returned as a value.
        /// </summary>
        private static Value MakeResult(string name, double result, Unit? units)
        {
            if (!double.IsFinite(result))
            {
                var error = GetErrorString();

                if (double.IsInfinity(result) || error.Length > 0)
                    throw Exceptions.CoolPropError(name, error);
            }

            return new Value(result, units);
        }

        /// <summary>
        /// The success flag comes from the native status code, where 1 means success.
        /// </summary>
        private static Value MakeStringResult(
            string name,
            bool success,
            byte[] buffer
        )
        {
            // ThrowError always throws, so the buffer is read only on success.
            if (!success)
                ThrowError(name);

            return new Value(ReadString(buffer));
        }

        /// <summary>
        /// Expression-bodied throw. It never returns, which is why callers need no return after it.
        /// </summary>
        private static void ThrowError(string name) =>
            throw Exceptions.CoolPropError(name, GetErrorString());

        /// <summary>
        /// Reads the library's last error message through the "errstring" global parameter. If that
        /// query itself fails, it returns an empty string, and MakeResult then lets a NaN pass.
        /// </summary>
        private static string GetErrorString()
        {
            var buffer = new byte[BufferSize];
            var result = Native.get_global_param_string(
                "errstring",
                buffer,
                buffer.Length
            );

            if (result.Value != 1)
                return string.Empty;

            return ReadString(buffer);
        }

        /// <summary>
        /// Decodes UTF-8 up to the first zero byte. If there is none, the whole buffer is decoded.
        /// Surrounding whitespace is trimmed.
        /// </summary>
        private static string ReadString(byte[] buffer)
        {
            var end = Array.IndexOf(buffer, (byte)0);
            var length = end < 0 ? buffer.Length : end;

            return Encoding.UTF8.GetString(buffer, 0, length).Trim();
        }

        /// <summary>
        /// Maps each user-visible name to the index used by Evaluate's switch and by
        /// ParameterCounts. The three must be kept in the same order. Lookups are ordinal and
        /// case-sensitive.
        /// </summary>
        internal static readonly FrozenDictionary<string, int> FunctionIndex =
            new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { "CP.Props", 0 },
                { "CP.Props1", 1 },
                { "CP.HAProps", 2 },
                { "CP.Phase", 3 },
                { "CP.SaturationAncillary", 4 },
                { "CP.GetFluidParamString", 5 },
                { "CP.GetGlobalParamString", 6 },
                { "CP.GetParamIndex", 7 },
                { "CP.GetParameterInformationString", 8 },
                { "CP.SetReferenceStateD", 9 },
                { "CP.SetReferenceStateS", 10 }
            }.ToFrozenDictionary(StringComparer.Ordinal);

        /// <summary>
        /// Indexed by the values in FunctionIndex. Each entry is the exact argument count the
        /// matching wrapper reads.
        /// </summary>
        private static readonly int[] ParameterCounts =
        [
            6,  // Props
            2,  // Props1
            7,  // HAProps
            5,  // Phase
            5,  // SaturationAncillary
            2,  // GetFluidParamString
            1,  // GetGlobalParamString
            1,  // GetParamIndex
            2,  // GetParameterInformationString
            5,  // SetReferenceStateD
            2   // SetReferenceStateS
        ];

        /// <summary>
        /// Maps CoolProp parameter names to SI units. It serves both to convert input values and to
        /// label output values.
        /// </summary>
        private static class Units
        {
            /// <summary>
            /// Returns null for names not in the table. Inputs then get no unit conversion, and
            /// outputs get no units.
            /// </summary>
            internal static Unit? Find(string param) =>
                Fluid.GetValueOrDefault(param);

            internal static Unit? FindHA(string param) =>
                HumidAir.GetValueOrDefault(param);

            /// <summary>
            /// Each unit string is parsed once, and the resulting Unit is shared by all its keys.
            /// Add throws on a key repeated within one table, which would fail the static
            /// initialization of this class.
            /// </summary>
            private static FrozenDictionary<string, Unit> Create(
                (string, string[])[] groups
            )
            {
                var dict = new Dictionary<string, Unit>(StringComparer.Ordinal);

                foreach (var (units, keys) in groups)
                {
                    var unit = UnitsParser.Parse(units);

                    foreach (var key in keys)
                        dict.Add(key, unit);
                }

                return dict.ToFrozenDictionary(StringComparer.Ordinal);
            }

            /// <summary>
            /// Lists both upper-case and mixed-case spellings, because lookups are ordinal and
            /// case-sensitive.
            /// </summary>
            private static readonly FrozenDictionary<string, Unit> Fluid = Create([
                ("mol/m^3", [
                    "DMOLAR", "Dmolar",
                    "RHOMOLAR_CRITICAL", "rhomolar_critical",
                    "RHOMOLAR_REDUCING", "rhomolar_reducing"
                ]),
                ("kg/m^3", [
                    "D", "DMASS", "Dmass",
                    "RHOCRIT",
                    "RHOMASS_CRITICAL", "rhocrit", "rhomass_critical",
                    "RHOMASS_REDUCING", "rhomass_reducing"
                ]),
                ("J/mol", [
                    "HMOLAR", "Hmolar",
                    "UMOLAR", "Umolar",
                    "GMOLAR", "Gmolar",
                    "HMOLAR_RESIDUAL", "Hmolar_residual",
                    "GMOLAR_RESIDUAL", "Gmolar_residual",
                    "HELMHOLTZMOLAR", "Helmholtzmolar",
                    "HMOLAR_IDEALGAS", "Hmolar_idealgas",
                    "UMOLAR_IDEALGAS", "Umolar_idealgas"
                ]),
                ("J/kg", [
                    "H", "HMASS", "Hmass",
                    "U", "UMASS", "Umass",
                    "G", "GMASS", "Gmass",
                    "HELMHOLTZMASS", "Helmholtzmass",
                    "HMASS_IDEALGAS", "Hmass_idealgas",
                    "UMASS_IDEALGAS", "Umass_idealgas"
                ]),
                ("Pa", [
                    "P",
                    "PCRIT", "P_CRITICAL", "Pcrit", "p_critical", "pcrit",
                    "PMAX", "P_MAX", "P_max", "pmax",
                    "PMIN", "P_MIN", "P_min", "pmin",
                    "PTRIPLE", "P_TRIPLE", "p_triple", "ptriple",
                    "P_REDUCING", "p_reducing"
                ]),
                ("J/(mol*K)", [
                    "SMOLAR", "Smolar",
                    "CP0MOLAR", "Cp0molar",
                    "CPMOLAR", "Cpmolar",
                    "CVMOLAR", "Cvmolar",
                    "GAS_CONSTANT", "gas_constant",
                    "SMOLAR_RESIDUAL", "Smolar_residual",
                    "SMOLAR_IDEALGAS", "Smolar_idealgas"
                ]),
                ("J/(kg*K)", [
                    "S", "SMASS", "Smass",
                    "CVMASS", "Cvmass",
                    "O", "CP0MASS", "Cp0mass",
                    "C", "CPMASS", "Cpmass",
                    "SMASS_IDEALGAS", "Smass_idealgas"
                ]),
                ("K", [
                    "T",
                    "TCRIT", "T_CRITICAL", "T_critical", "Tcrit",
                    "TMAX", "T_MAX", "T_max", "Tmax",
                    "TMIN", "T_MIN", "T_min", "Tmin",
                    "TTRIPLE", "T_TRIPLE", "T_triple", "Ttriple",
                    "T_FREEZE", "T_freeze",
                    "T_REDUCING", "T_reducing"
                ]),
                ("m/s", [
                    "A", "SPEED_OF_SOUND", "speed_of_sound"
                ]),
                ("W/(m*K)", [
                    "CONDUCTIVITY", "L", "conductivity"
                ]),
                ("1/K", [
                    "ISOBARIC_EXPANSION_COEFFICIENT",
                    "isobaric_expansion_coefficient"
                ]),
                ("1/Pa", [
                    "ISOTHERMAL_COMPRESSIBILITY",
                    "isothermal_compressibility"
                ]),
                ("N/m", [
                    "I", "SURFACE_TENSION", "surface_tension"
                ]),
                ("kg/mol", [
                    "M", "MOLARMASS", "MOLAR_MASS", "MOLEMASS",
                    "molar_mass", "molarmass", "molemass"
                ]),
                ("Pa*s", [
                    "V", "VISCOSITY", "viscosity"
                ]),
                ("C*m", [
                    "DIPOLE_MOMENT", "dipole_moment"
                ])]);

            /// <summary>
            /// A separate table for the humid-air call, because single-letter keys such as "D",
            /// "V", "M" and "K" map to different quantities than in the fluid table.
            /// </summary>
            private static readonly FrozenDictionary<string, Unit> HumidAir = Create([
                ("K", [
                    "Tdb", "T_db", "T",
                    "Tdp", "T_dp", "DewPoint", "D",
                    "Twb", "T_wb", "WetBulb", "B"
                ]),
                ("J/kg", [
                    "Enthalpy", "H",
                    "Hda", "Hha"
                ]),
                ("J/(kg*K)", [
                    "Entropy", "S",
                    "Sda", "Sha",
                    "C", "cp", "Cha", "cp_ha",
                    "CV", "CVha", "cv_ha"
                ]),
                ("Pa", [
                    "P", "P_w"
                ]),
                ("m^3/kg", [
                    "V", "Vda", "Vha"
                ]),
                ("Pa*s", [
                    "mu", "Visc", "M"
                ]),
                ("W/(m*K)", [
                    "k", "Conductivity", "K"
                ])
            ]);
        }

        /// <summary>
        /// P/Invoke declarations for the native library. Strings are marshaled as NUL-terminated
        /// UTF-8. Output buffers are passed as byte arrays together with their length.
        /// </summary>
        private static class Native
        {
            /// <summary>
            /// The runtime adds the platform's prefix and extension when it searches for this
            /// library name.
            /// </summary>
            private const string Library = "CoolProp";

            [DllImport(Library, EntryPoint = "PropsSI")]
            internal static extern double PropsSI(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string output,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string name1,
                double prop1,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string name2,
                double prop2,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string fluidName);

            [DllImport(Library, EntryPoint = "Props1SI")]
            internal static extern double Props1SI(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string fluidName,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string output);

            [DllImport(Library, EntryPoint = "HAPropsSI")]
            internal static extern double HAPropsSI(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string output,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string name1,
                double prop1,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string name2,
                double prop2,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string name3,
                double prop3);

            /// <summary>
            /// CLong matches the width of the C long type on each platform. It is 32-bit on Windows
            /// and 64-bit on 64-bit Unix systems.
            /// </summary>
            [DllImport(Library, EntryPoint = "PhaseSI")]
            internal static extern CLong PhaseSI(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string name1,
                double prop1,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string name2,
                double prop2,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string fluidName,
                byte[] phase,
                int n);

            [DllImport(
                Library,
                EntryPoint = "saturation_ancillary"
            )]
            internal static extern double saturation_ancillary(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string fluidName,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string output,
                int Q,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string input,
                double value);

            [DllImport(
                Library,
                EntryPoint = "get_fluid_param_string"
            )]
            internal static extern CLong get_fluid_param_string(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string fluid,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string param,
                byte[] output,
                int n);

            [DllImport(
                Library,
                EntryPoint = "get_global_param_string"
            )]
            internal static extern CLong get_global_param_string(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string param,
                byte[] output,
                int n);

            [DllImport(
                Library,
                EntryPoint = "get_param_index"
            )]
            internal static extern CLong get_param_index(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string param);

            [DllImport(
                Library,
                EntryPoint = "get_parameter_information_string"
            )]
            internal static extern CLong get_parameter_information_string(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string param,
                byte[] output,
                int n);

            /// <summary>
            /// Unlike the text queries, this returns a plain int status, where 1 means success.
            /// </summary>
            [DllImport(
                Library,
                EntryPoint = "set_reference_stateD"
            )]
            internal static extern int set_reference_stateD(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string fluidName,
                double T,
                double rhomolar,
                double hmolar0,
                double smolar0);

            [DllImport(
                Library,
                EntryPoint = "set_reference_stateS"
            )]
            internal static extern int set_reference_stateS(
                [MarshalAs(UnmanagedType.LPUTF8Str)] string fluidName,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string referenceState);
        }

        /// <summary>
        /// Serializes every native call in Evaluate across threads. The error text read by
        /// GetErrorString depends on this, because it reflects the library's most recent call.
        /// </summary>
        private static readonly Lock CallLock = new();
    }
}
