/*
 * Spell checks editor text against Hunspell dictionaries loaded through WeCantSpell and marks
 * misspelled WPF runs with a red wavy underline. LoadAsync picks a dictionary by name, parses it
 * on a worker thread, and derives from its TRY string an alphabet and a main script. FindErrors
 * splits text at whitespace, skips chunks that look like numbers, paths or domains, and reports
 * the start and length of each word that IsCorrect rejects. Results are cached per word, user and
 * ignored words bypass the dictionary, and user words are appended to a text file. SuggestAsync
 * adds special handling for words that mix Latin, Cyrillic and Greek look-alike letters.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WeCantSpell.Hunspell;

namespace Calcpad.Wpf;

internal static class SpellChecker
{
    /// <summary>
    /// Caps both the Hunspell query and the final array returned by SuggestAsync.
    /// </summary>
    private const int MaxSuggestions = 7;
    /// <summary>
    /// When the cache reaches this size it is emptied entirely rather than trimmed.
    /// </summary>
    private const int MaxCacheCount = 100000;

    /// <summary>
    /// The values index the four-slot count spans and the LookAlikes array, so their order must
    /// stay in step with both.
    /// </summary>
    private enum Scripts
    {
        Other,
        Latin,
        Cyrillic,
        Greek
    }

    /// <summary>
    /// Name is the .dic file name without extension. A default instance has a null Path, which
    /// LoadAsync uses to detect a name that was not found.
    /// </summary>
    internal readonly record struct DictionaryInfo(string Name, string DisplayName, string Path);

    internal static event Action<Run>? WordEnter;
    internal static event Action<Run>? WordLeave;

    private static readonly string UserFolder = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "Calcpad");
    private static readonly string UserWordsFile = Path.Combine(UserFolder, "UserDictionary.txt");
    /// <summary>
    /// A sentinel compared by reference, so a Tag equal to it identifies an inline marked by this
    /// class.
    /// </summary>
    private static readonly object ErrorTag = new();
    private static readonly QueryOptions SuggestOptions = new() { MaxSuggestions = MaxSuggestions };
    /// <summary>
    /// A chunk containing any of these characters is skipped whole.
    /// </summary>
    private static readonly SearchValues<char> SkipChars = SearchValues.Create("0123456789_/\\@&=#$%^|~+<>{}[]");
    private static readonly HashSet<string> UserWords = new(StringComparer.Ordinal);
    private static readonly HashSet<string> IgnoredWords = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys are the word exactly as found in the text, before apostrophes are normalized.
    /// </summary>
    private static readonly Dictionary<string, bool> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by run text length, because the tile width of the wave depends on it.
    /// </summary>
    private static readonly Dictionary<int, TextDecorationCollection> Squiggles = [];
    private static WordList? _wordList;
    /// <summary>
    /// Holds both cases of each TRY letter. Null means no alphabet restriction is applied.
    /// </summary>
    private static HashSet<char>? _alphabet;
    private static bool _isUserWordsLoaded;
    /// <summary>
    /// Incremented by every LoadAsync call, so a finished load can tell whether a newer one has
    /// started.
    /// </summary>
    private static int _loadVersion;
    /// <summary>
    /// Latin when there is no alphabet. Used to break ties in GetMainScript and to decide whether
    /// mixed-script candidates can go to Hunspell.
    /// </summary>
    private static Scripts _dictionaryScript;
    /// <summary>
    /// Look-alike letters by script: Latin letters and their counterparts
    /// in Cyrillic and Greek.
    /// </summary>
    private static readonly (string latin, string local)[] LookAlikes =
    [
        default,
        default,
        ("aeopcyxijsABEKMHOPCTXYIJS", "аеорсухіјѕАВЕКМНОРСТХУІЈЅ"),
        ("oikvpuxABEZHIKMNOPTYX", "οικνρυχΑΒΕΖΗΙΚΜΝΟΡΤΥΧ")
    ];

    /// <summary>
    /// True only after a dictionary was loaded and installed.
    /// </summary>
    internal static bool IsEnabled => _wordList != null;

    private static TextDecorationCollection GetSquiggle(int length)
    {
        if (Squiggles.TryGetValue(length, out var squiggle))
            return squiggle;

        // A red wave tiled twice per character under the word.
        var pen = new Pen(Brushes.Red, 0.25) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var wave = new DrawingBrush(new GeometryDrawing(null, pen, Geometry.Parse("M 0,1 C 1,0 2,2 3,1")))
        {
            // The Bezier runs from 0,1 to 3,1 with control points at heights 0 and 2, so a 3 by 2
            // box holds exactly one wave period.
            Viewbox = new Rect(0, 0, 3, 2),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 0.5 / length, 1),
            ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
            TileMode = TileMode.Tile
        };

        // The viewport is relative to the run's box. For a 4 character run the tile width is 0.5 /
        // 4 = 0.125, giving eight waves.
        squiggle =
        [
            new TextDecoration
            {
                Location = TextDecorationLocation.Underline,
                Pen = new Pen(wave, 0.22),
                PenThicknessUnit = TextDecorationUnit.FontRenderingEmSize,
                PenOffset = 0.08,
                PenOffsetUnit = TextDecorationUnit.FontRenderingEmSize
            }
        ];
        // Freezing makes the collection immutable, so one cached instance can be shared by every
        // run of the same length.
        squiggle.Freeze();
        Squiggles[length] = squiggle;
        return squiggle;
    }

    /// <summary>
    /// The application folder is searched before the user folder, so on a case-insensitive name
    /// clash the application's copy is kept. A .dic file without a matching .aff file is skipped.
    /// </summary>
    internal static List<DictionaryInfo> GetDictionaries()
    {
        var dictionaries = new List<DictionaryInfo>();
        var folders = new[]
        {
            Path.Combine(AppInfo.Path, "dictionaries"),
            Path.Combine(UserFolder, "dictionaries")
        };

        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder))
                continue;

            foreach (var path in Directory.EnumerateFiles(folder, "*.dic"))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                if (!File.Exists(Path.ChangeExtension(path, ".aff")))
                    continue;

                if (dictionaries.Exists(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                dictionaries.Add(new DictionaryInfo(name, GetDisplayName(name), path));
            }
        }

        dictionaries.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCulture));
        return dictionaries;
    }

    private static string GetDisplayName(string name)
    {
        try
        {
            // Turns a Hunspell name such as en_US into the culture name en-US. A name Windows does
            // not know, reported as ZZZ or thrown as not found, falls back to the raw file name.
            var culture = CultureInfo.GetCultureInfo(name.Replace('_', '-'));
            if (culture.ThreeLetterWindowsLanguageName != "ZZZ")
            {
                var nativeName = culture.NativeName;
                // Capitalizes with the culture's own casing rules, for example "français (France)"
                // becomes "Français (France)".
                return char.ToUpper(nativeName[0], culture) + nativeName[1..];
            }
        }
        catch (CultureNotFoundException) { }
        return name;
    }

    internal static async Task LoadAsync(string? name)
    {
        // The version is taken before any await, so only the most recent call reaches SetWordList
        // with a loaded list.
        var version = ++_loadVersion;
        if (string.IsNullOrEmpty(name))
        {
            SetWordList(null);
            return;
        }

        var dictionary = GetDictionaries().Find(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Find returns the default struct when no name matches, and its Path is null.
        if (dictionary.Path == null)
        {
            SetWordList(null);
            return;
        }

        // User words are read once, before the first dictionary is used.
        LoadUserWords();
        var path = dictionary.Path;
        // Parsing the .dic and .aff files runs on the thread pool to keep the caller responsive.
        var wordList = await Task.Run(() => WordList.CreateFromFiles(path));
        if (version != _loadVersion)
            return;                         // Superseded by a newer selection

        SetWordList(wordList);
    }

    private static void SetWordList(WordList? wordList)
    {
        _wordList = wordList;
        _alphabet = wordList == null ? null : GetAlphabet(wordList.Affix.TryString);

        // Reset first, so the GetMainScript call below breaks ties in favour of Latin.
        _dictionaryScript = Scripts.Latin;
        if (_alphabet != null)
        {
            Span<int> counts = stackalloc int[4];
            foreach (var c in _alphabet)
                counts[(int)GetScript(c)]++;

            // An alphabet with no Latin, Cyrillic or Greek letters leaves the script as Other,
            // which also disables look-alike conversion in ToScript.
            _dictionaryScript = counts[1] + counts[2] + counts[3] == 0 ?
                Scripts.Other : GetMainScript(counts);
        }

        // Cached results belong to the previous dictionary.
        Cache.Clear();
    }

    private static HashSet<char>? GetAlphabet(string? tryString)
    {
        if (string.IsNullOrEmpty(tryString))
            return null;                    // No TRY line, check any letters

        var alphabet = new HashSet<char>();
        foreach (var c in tryString)
        {
            if (!char.IsLetter(c))
                continue;

            // Both cases are stored so capitalized words still pass the alphabet test in
            // IsCheckable.
            alphabet.Add(char.ToLowerInvariant(c));
            alphabet.Add(char.ToUpperInvariant(c));
        }
        return alphabet.Count > 0 ? alphabet : null;
    }

    private static void LoadUserWords()
    {
        if (_isUserWordsLoaded)
            return;

        // The flag is set before reading, so a failed read is not retried and the set stays empty
        // or partly filled.
        _isUserWordsLoaded = true;
        try
        {
            if (File.Exists(UserWordsFile))
                foreach (var word in File.ReadLines(UserWordsFile))
                {
                    var trimmed = word.Trim();
                    if (trimmed.Length > 0)
                        UserWords.Add(trimmed);
                }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static void AddToDictionary(string word)
    {
        // A word already in the set is not appended to the file again.
        if (!UserWords.Add(word))
            return;

        // A capitalized form cached as wrong is accepted from now on.
        Cache.Remove(char.ToUpperInvariant(word[0]) + word[1..]);
        // The folder may not exist yet on first use.
        Directory.CreateDirectory(UserFolder);
        File.AppendAllLines(UserWordsFile, [word]);
    }

    /// <summary>
    /// Ignored words live only in memory and are lost when the program exits.
    /// </summary>
    internal static void Ignore(string word)
    {
        IgnoredWords.Add(word);
        Cache.Remove(char.ToUpperInvariant(word[0]) + word[1..]);
    }

    internal static Task<string[]> SuggestAsync(string word)
    {
        // A local snapshot, so a dictionary change during the task does not swap the list it uses.
        var wordList = _wordList;
        if (wordList == null)
            return Task.FromResult(Array.Empty<string>());

        word = NormalizeApostrophes(word);

        // For mixed script words, offer the word converted to its main script
        // and the word with the letters of other scripts removed.
        if (IsMixedScript(word))
        {
            // For "cаt" with a Cyrillic а, Latin counts 2 and Cyrillic 1, so the main script is
            // Latin. The candidates are "cat" from ToScript and "ct" from RemoveOtherScript.
            var main = GetMainScript(word);
            var candidates = new[]
            {
                ToScript(word, main),
                RemoveOtherScript(word, main)
            };
            candidates = [.. candidates.Where(s => s.Length > 0 && !IsMixedScript(s)).Distinct()];
            // Candidates that already pass the check come first, followed by Hunspell suggestions
            // for each candidate, deduplicated and capped at seven.
            return main == _dictionaryScript ?
                Task.Run(() => candidates.Where(wordList.Check).Concat(candidates.SelectMany(
                    s => wordList.Suggest(s, SuggestOptions))).Distinct().Take(MaxSuggestions).ToArray()) :
                // The dictionary does not cover this script, so offer the candidates as they are.
                Task.FromResult(candidates);
        }

        return Task.Run(() => wordList.Suggest(word, SuggestOptions).Take(MaxSuggestions).ToArray());
    }

    private static string RemoveOtherScript(string word, Scripts script) =>
        new(word.Where(c => !char.IsLetter(c) || GetScript(c) == script).ToArray());

    /// <summary>
    /// Every char below U+0250, digits and punctuation included, maps to Latin, so callers test
    /// char.IsLetter first.
    /// </summary>
    private static Scripts GetScript(char c) =>
        c switch
        {
            < '\u0250' => Scripts.Latin,                    // Basic Latin to Latin Extended-B
            >= '\u1E00' and <= '\u1EFF' => Scripts.Latin,   // Latin Extended Additional
            >= '\u0400' and <= '\u052F' => Scripts.Cyrillic,// Cyrillic and Cyrillic Supplement
            >= '\u0370' and <= '\u03FF' => Scripts.Greek,   // Greek and Coptic
            >= '\u1F00' and <= '\u1FFF' => Scripts.Greek,   // Greek Extended
            _ => Scripts.Other
        };

    /// <summary>
    /// These symbols appear in unit names, so a word such as μm is not counted as mixing scripts.
    /// </summary>
    private static bool IsUnitSymbol(char c) => c is 'µ' or 'Ω' or 'μ'; // μ Greek mu, U+03BC

    /// <summary>
    /// The first letter of a known script sets the running script. Any later letter of a different
    /// known script makes the word mixed. Letters of other scripts are ignored.
    /// </summary>
    private static bool IsMixedScript(string word)
    {
        var running = Scripts.Other;
        foreach (var c in word)
        {
            if (!char.IsLetter(c) || IsUnitSymbol(c))
                continue;

            var script = GetScript(c);
            if (script == Scripts.Other)
                continue;

            if (running == Scripts.Other)
                running = script;
            else if (script != running)
                return true;
        }
        return false;
    }

    private static Scripts GetMainScript(string word)
    {
        Span<int> counts = stackalloc int[4];
        foreach (var c in word)
            if (char.IsLetter(c))
                counts[(int)GetScript(c)]++;

        return GetMainScript(counts);
    }

    /// <summary>
    /// Slot 0, Other, is never chosen here. A strictly higher count wins, and an equal count
    /// switches only to the dictionary's script. With Latin 2 and Cyrillic 2, a Cyrillic dictionary
    /// yields Cyrillic and a Greek dictionary yields Latin. All zero counts return the dictionary's
    /// script.
    /// </summary>
    private static Scripts GetMainScript(ReadOnlySpan<int> counts)
    {
        var main = _dictionaryScript;   // A tie keeps the dictionary's own script
        var max = 0;
        for (var i = 1; i < counts.Length; i++)
            if (counts[i] > max)
            {
                max = counts[i];
                main = (Scripts)i;
            }
            else if (counts[i] == max && i == (int)_dictionaryScript)
                main = _dictionaryScript;
        return main;
    }

    /// <summary>
    /// Conversion pivots through Latin: Cyrillic р becomes Latin p, then Greek ρ. A letter with no
    /// look-alike in the table stays unchanged.
    /// </summary>
    private static string ToScript(string word, Scripts script) =>
        string.Create(word.Length, word, (span, s) =>
        {
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                var from = GetScript(c);
                if (from != script && from != Scripts.Other &&
                    script != Scripts.Other && !IsUnitSymbol(c))
                {
                    if (from != Scripts.Latin)
                        c = Convert(c, LookAlikes[(int)from].local, LookAlikes[(int)from].latin);

                    if (script != Scripts.Latin)
                        c = Convert(c, LookAlikes[(int)script].latin, LookAlikes[(int)script].local);
                }
                span[i] = c;
            }
        });

    private static char Convert(char c, string from, string to)
    {
        var index = from.IndexOf(c);
        // Relies on each LookAlikes pair having matching positions in both strings.
        return index >= 0 ? to[index] : c;
    }

    private static bool IsWordChar(char c)
    {
        if (char.IsLetter(c))
            return true;

        // Combining marks count as word characters, so a word with decomposed accents is not split
        // at its marks.
        var category = char.GetUnicodeCategory(c);
        return category is
            UnicodeCategory.NonSpacingMark or
            UnicodeCategory.SpacingCombiningMark;
    }

    /// <summary>
    /// Returns null both when no dictionary is loaded and when nothing is wrong. Offsets are
    /// relative to the given text.
    /// </summary>
    internal static List<(int Start, int Length)>? FindErrors(string text)
    {
        if (_wordList == null)
            return null;

        List<(int, int)>? errors = null;
        var i = 0;
        var length = text.Length;
        while (i < length)
        {
            while (i < length && char.IsWhiteSpace(text[i]))
                i++;

            var start = i;
            while (i < length && !char.IsWhiteSpace(text[i]))
                i++;

            if (i > start)
                CheckChunk(text, start, i - start, ref errors);
        }
        return errors;
    }

    private static void CheckChunk(string text, int start, int length, ref List<(int, int)>? errors)
    {
        var span = text.AsSpan(start, length);
        if (span.ContainsAny(SkipChars))
            return;                        // Numbers, paths, URLs, variables

        // Domains, emails, versions
        for (var k = 1; k < span.Length - 1; k++)
            if (span[k] == '.' && char.IsLetter(span[k + 1]))
                return;

        var i = 0;
        while (i < span.Length)
        {
            while (i < span.Length && !char.IsLetter(span[i]))
                i++;

            var wordStart = i;
            // An apostrophe is kept only when a letter follows it, so "don't" is one word while
            // "dogs'" ends before the apostrophe.
            while (i < span.Length && (IsWordChar(span[i]) ||
                   IsApostrophe(span[i]) && i + 1 < span.Length && char.IsLetter(span[i + 1])))
                i++;

            if (i > wordStart)
            {
                if (!IsCorrect(span.Slice(wordStart, i - wordStart).ToString()))
                    (errors ??= []).Add((start + wordStart, i - wordStart));
            }
        }
    }

    private static bool IsApostrophe(char c) => c is '\'' or '\u2019';

    private static string NormalizeApostrophes(string word) => word.Replace('\u2019', '\'');

    /// <summary>
    /// The order of tests matters: user and ignored words first, then mixed script, which is
    /// rejected and not cached, then words exempt from checking, and only then the cache and
    /// Hunspell.
    /// </summary>
    private static bool IsCorrect(string word)
    {
        if (UserWords.Contains(word) || IgnoredWords.Contains(word))
            return true;

        // Mixed script, or a marginal foreign letter such as a single Cyrillic one.
        if (IsMixedScript(word))
            return false;

        if (!IsCheckable(word))
            return true;

        if (Cache.TryGetValue(word, out var result))
            return result;

        result = _wordList!.Check(NormalizeApostrophes(word));
        // A capitalized word is accepted if its lowercase form is a user or ignored word.
        if (!result && char.IsUpper(word[0]))
        {
            var lower = char.ToLowerInvariant(word[0]) + word[1..];
            result = UserWords.Contains(lower) || IgnoredWords.Contains(lower);
        }
        if (Cache.Count >= MaxCacheCount)
            Cache.Clear();

        Cache[word] = result;
        return result;
    }

    /// <summary>
    /// Single letters, words with an uppercase letter after the first, such as kN or mL, and words
    /// with letters outside the dictionary's alphabet are all accepted without being checked.
    /// </summary>
    private static bool IsCheckable(string word)
    {
        if (word.Length < 2)
            return false;

        for (var i = 0; i < word.Length; i++)
        {
            var c = word[i];
            if (i > 0 && char.IsUpper(c))
                return false;

            if (_alphabet != null && char.IsLetter(c) && !_alphabet.Contains(c))
                return false;
        }
        return true;
    }

    internal static void Mark(Run run)
    {
        run.Tag = ErrorTag;
        // The squiggle is sized from the run's whole text, so the run should hold just the
        // misspelled word.
        run.TextDecorations = GetSquiggle(run.Text.Length);
        run.MouseEnter += Run_MouseEnter;
        run.MouseLeave += Run_MouseLeave;
    }

    internal static bool IsMarked(Inline inline) => inline.Tag == ErrorTag;

    /// <summary>
    /// Only marked inlines are touched. ClearValue restores the inherited tag and decoration values
    /// and detaches the mouse handlers added by Mark.
    /// </summary>
    internal static void Unmark(Inline inline)
    {
        if (!IsMarked(inline))
            return;

        inline.ClearValue(FrameworkContentElement.TagProperty);
        inline.ClearValue(Inline.TextDecorationsProperty);
        inline.MouseEnter -= Run_MouseEnter;
        inline.MouseLeave -= Run_MouseLeave;
    }

    private static void Run_MouseEnter(object sender, MouseEventArgs e)
    {
        // The cast holds because only Mark, which takes a Run, attaches this handler.
        WordEnter?.Invoke((Run)sender);
    }

    private static void Run_MouseLeave(object sender, MouseEventArgs e)
    {
        WordLeave?.Invoke((Run)sender);
    }
}
