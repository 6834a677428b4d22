/*
 * Turns text into timed on/off signals for a caller-supplied callback, following Morse code. The
 * static table maps letters, digits and umlauts to short/long sequences, and the static
 * constructor adds punctuation by joining letter sequences. MorseText walks the uppercased text,
 * calls the callback with true and false around each signal, and uses Thread.Sleep for the timing,
 * so it blocks its caller for the whole message. It returns the characters it actually signalled.
 */
using LumosLIB.Tools;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace org.symefen.lumos.Kernel.Run
{
    static class Morsen
    {
        private enum ESignal { SHORT, LONG}

        /// <summary>
        /// All timings derive from this unit: a long signal and the gap after a character last
        /// three units (600 ms), a word gap seven (1400 ms).
        /// </summary>
        private const int DIT = 200;
        private const int DAH = 3 * DIT;
        private const int DIT_7 = 7 * DIT;

        /// <summary>
        /// Only uppercase keys are stored, which is why both Combine and MorseText uppercase their
        /// input before lookup.
        /// </summary>
        private static readonly Dictionary<char, ESignal[]> _alphabet = new Dictionary<char, ESignal[]>()
        {
            { 'A', new ESignal[] { ESignal.SHORT, ESignal.LONG } },
            { 'B', new ESignal[] { ESignal.LONG, ESignal.SHORT, ESignal.SHORT, ESignal.SHORT } },
            { 'C', new ESignal[] { ESignal.LONG, ESignal.SHORT, ESignal.LONG, ESignal.SHORT } },
            { 'D', new ESignal[] { ESignal.LONG, ESignal.SHORT, ESignal.SHORT } },
            { 'E', new ESignal[] { ESignal.SHORT } },
            { 'F', new ESignal[] { ESignal.SHORT, ESignal.SHORT, ESignal.LONG, ESignal.SHORT } },
            { 'G', new ESignal[] { ESignal.LONG, ESignal.LONG, ESignal.SHORT } },
            { 'H', new ESignal[] { ESignal.SHORT, ESignal.SHORT, ESignal.SHORT, ESignal.SHORT } },
            { 'I', new ESignal[] { ESignal.SHORT, ESignal.SHORT } },
            { 'J', new ESignal[] { ESignal.SHORT, ESignal.LONG, ESignal.LONG, ESignal.LONG } },
            { 'K', new ESignal[] { ESignal.LONG, ESignal.SHORT, ESignal.LONG } },
            { 'L', new ESignal[] { ESignal.SHORT, ESignal.LONG, ESignal.SHORT, ESignal.SHORT } },
            { 'M', new ESignal[] { ESignal.LONG, ESignal.LONG } },
            { 'N', new ESignal[] { ESignal.LONG, ESignal.SHORT } },
            { 'O', new ESignal[] { ESignal.LONG, ESignal.LONG, ESignal.LONG } },
            { 'P', new ESignal[] { ESignal.SHORT, ESignal.LONG, ESignal.LONG, ESignal.SHORT } },
            { 'Q', new ESignal[] { ESignal.LONG, ESignal.LONG, ESignal.SHORT, ESignal.LONG } },
            { 'R', new ESignal[] { ESignal.SHORT, ESignal.LONG, ESignal.SHORT } },
            { 'S', new ESignal[] { ESignal.SHORT, ESignal.SHORT, ESignal.SHORT } },
            { 'T', new ESignal[] { ESignal.LONG } },
            { 'U', new ESignal[] { ESignal.SHORT, ESignal.SHORT, ESignal.LONG } },
            { 'V', new ESignal[] { ESignal.SHORT, ESignal.SHORT, ESignal.SHORT, ESignal.LONG } },
            { 'W', new ESignal[] { ESignal.SHORT, ESignal.LONG, ESignal.LONG } },
            { 'X', new ESignal[] { ESignal.LONG, ESignal.SHORT, ESignal.SHORT, ESignal.LONG } },
            { 'Y', new ESignal[] { ESignal.LONG, ESignal.SHORT, ESignal.LONG, ESignal.LONG } },
            { 'Z', new ESignal[] { ESignal.LONG, ESignal.LONG, ESignal.SHORT, ESignal.SHORT } },
            { '0', new ESignal[] { ESignal.LONG, ESignal.LONG, ESignal.LONG, ESignal.LONG, ESignal.LONG } },
            { '1', new ESignal[] { ESignal.SHORT, ESignal.LONG, ESignal.LONG, ESignal.LONG, ESignal.LONG } },
            { '2', new ESignal[] { ESignal.SHORT, ESignal.SHORT, ESignal.LONG, ESignal.LONG, ESignal.LONG } },
            { '3', new ESignal[] { ESignal.SHORT, ESignal.SHORT, ESignal.SHORT, ESignal.LONG, ESignal.LONG } },
            { '4', new ESignal[] { ESignal.SHORT, ESignal.SHORT, ESignal.SHORT, ESignal.SHORT, ESignal.LONG } },
            { '5', new ESignal[] { ESignal.SHORT, ESignal.SHORT, ESignal.SHORT, ESignal.SHORT, ESignal.SHORT } },
            { '6', new ESignal[] { ESignal.LONG, ESignal.SHORT, ESignal.SHORT, ESignal.SHORT, ESignal.SHORT } },
            { '7', new ESignal[] { ESignal.LONG, ESignal.LONG, ESignal.SHORT, ESignal.SHORT, ESignal.SHORT } },
            { '8', new ESignal[] { ESignal.LONG, ESignal.LONG, ESignal.LONG, ESignal.SHORT, ESignal.SHORT } },
            { '9', new ESignal[] { ESignal.LONG, ESignal.LONG, ESignal.LONG, ESignal.LONG, ESignal.SHORT } },
            { 'Ä', new ESignal[] { ESignal.SHORT, ESignal.LONG, ESignal.SHORT, ESignal.LONG } },
            { 'Ö', new ESignal[] { ESignal.LONG, ESignal.LONG, ESignal.LONG, ESignal.SHORT } },
            { 'Ü', new ESignal[] { ESignal.SHORT, ESignal.SHORT, ESignal.LONG, ESignal.LONG } }
        };

        /// <summary>
        /// Runs after the field initializer, so every letter Combine looks up is already in the
        /// table. Dictionary.Add throws on a key that is already present, so a symbol here must not
        /// repeat an existing key.
        /// </summary>
        static Morsen()
        {
            _alphabet.Add('.', Combine("AAA"));
            _alphabet.Add(',', Combine("MIM"));
            _alphabet.Add(':', Combine("OS"));
            _alphabet.Add(';', Combine("NNN"));
            _alphabet.Add('?', Combine("IMI"));
            _alphabet.Add('-', Combine("BA"));
            _alphabet.Add('_', Combine("UK"));
            _alphabet.Add('(', Combine("KN"));
            _alphabet.Add(')', Combine("KK"));
            _alphabet.Add('=', Combine("BT"));
            _alphabet.Add('+', Combine("AR"));
            _alphabet.Add('/', Combine("DN"));
            _alphabet.Add('@', Combine("AC"));
        }

        /// <summary>
        /// Concatenates the sequences of the given characters with no gap between them, so "AAA"
        /// yields one six-signal symbol. Characters missing from the table are looked up with the
        /// empty array as default; null or empty input gives the empty array.
        /// </summary>
        private static ESignal[] Combine(string input)
        {
            ESignal[] _default = new ESignal[0];

            if (string.IsNullOrEmpty(input)) return _default;

            input = input.ToUpperInvariant();

            return input.SelectMany(c => _alphabet.TryGetWithDefault(c, _default)).ToArray();
        }

        public static string MorseText(string text, Action<bool> sendValue)
        {
            // Null or whitespace-only text returns null before the callback is checked, so a null
            // callback only throws when there is something to send.
            if (string.IsNullOrWhiteSpace(text)) return null;

            if (sendValue == null) throw new ArgumentNullException("sendValue");

            StringBuilder _resStr = new StringBuilder();
            string _upperText = text.ToUpperInvariant();

            foreach (char _character in _upperText)
            {
                ESignal[] _signals;

                // Characters with no entry, other than a space, are skipped silently: nothing is
                // signalled and they are left out of the returned string.
                if (_alphabet.TryGetValue(_character, out _signals))
                {
                    for (int _signalIndex = 0; _signalIndex < _signals.Length; _signalIndex++)
                    {
                        // The signal is on while the thread sleeps and off afterwards, e.g. for
                        // 'A' the callback gets true, 200 ms, false, 200 ms gap, true, 600 ms,
                        // false.
                        sendValue(true);

                        switch (_signals[_signalIndex])
                        {
                            case ESignal.LONG:
                                {
                                    System.Threading.Thread.Sleep(DAH);
                                    break;
                                }
                            case ESignal.SHORT:
                                {
                                    System.Threading.Thread.Sleep(DIT);
                                    break;
                                }
                        }

                        sendValue(false);

                        // The one-unit gap falls only between signals of one character; the last
                        // signal is followed by the longer character gap below.
                        if (_signalIndex < _signals.Length - 1)
                            System.Threading.Thread.Sleep(DIT);
                    }
                    
                    // Character gap, also paid after the last character, so the call ends 600 ms
                    // after the final signal.
                    System.Threading.Thread.Sleep(DAH);

                    _resStr.Append(_character);
                }
                else if (_character == ' ')
                {
                    // Adds to the 600 ms already slept after the previous character, e.g. "E T"
                    // waits 2000 ms between the end of E and the start of T.
                    System.Threading.Thread.Sleep(DIT_7);

                    _resStr.Append(' ');
                }
            }
            
            // Uppercased text without unsupported characters, e.g. "a#b" returns "AB".
            return _resStr.ToString();
        }
    }
}
