// Stand-in for the VISA driver library and the instruments behind it: no VISA driver and no
// instrument exist here. It simulates the instruments listed in a plain text file (instruments.txt
// beside the program, or the file that the environment variable AGVISA_INSTRUMENTS names), with
// VISA's status convention (negative is an error) and VISA's constant values. Only the members
// that Visa.cs calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TRXConfigurator
{
    /// <summary>
    /// Each handle is a key into one static session table guarded by a single lock. Instruments
    /// parsed from a file persist per path, so their registers, lock owner and aliases are shared
    /// by every session open on them. Unlike a real driver, this class raises events only from
    /// register writes made through it, and viOpen and viLock ignore access modes, timeouts and
    /// lock keys.
    /// </summary>
    public static class AgVisa32
    {
        public static class StatusCodes
        {
            public const int OK = 0;
            public const int VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E);
            public const int VI_ERROR_RSRC_LOCKED = unchecked((int)0xBFFF000F);
            public const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
            public const int VI_ERROR_TMO = unchecked((int)0xBFFF0015);
            public const int VI_ERROR_NSUP_ATTR = unchecked((int)0xBFFF001D);
            public const int VI_ERROR_ATTR_READONLY = unchecked((int)0xBFFF001E);
        }

        public static class AccessMode
        {
            public const int NONE = 0;
            public const int EXCLUSIVE_LOCK = 1;
        }

        public static class AddressSpace
        {
            public const short VI_PXI_BAR0_SPACE = 11;
        }

        public static class viAttr
        {
            public const int VI_ATTR_RSRC_NAME = unchecked((int)0xBFFF0002);
            public const int VI_ATTR_MODEL_CODE = 0x3FFF00DF;
            public const int VI_ATTR_MODEL_NAME = unchecked((int)0xBFFF0077);
            public const int VI_ATTR_SLOT = 0x3FFF00E8;
            public const int VI_ATTR_USB_INTFC_NUM = 0x3FFF01A1;
            public const int VI_ATTR_USB_SERIAL_NUM = unchecked((int)0xBFFF01A0);
        }

        /// <summary>
        /// Called with the session, the event type, the event's context and the user value given
        /// at install.
        /// </summary>
        public delegate int viEventHandler(int vi, int eventType, int context, int userHandle);

        private const int VI_QUEUE = 1;
        private const int VI_HNDLR = 2;
        private const string AliasNumberPrefix = "AGetAliasNumber#";

        /// <summary>
        /// One line of the instruments file: resource | model code | model name | slot (-1: read
        /// it from BAR0) | aliases | *IDN? reply | events | preset registers (space:offset=value,
        /// 32 bit); lists are separated by commas, numbers may be hex (0x...).
        /// </summary>
        private sealed class Instrument
        {
            public string ResourceName;
            public short ModelCode;
            public string ModelName;
            public short Slot;
            public string[] Aliases;
            public string IdnReply;
            public int[] Events;
            public readonly Dictionary<long, byte> Memory = new Dictionary<long, byte>();
            public int LockOwner;
        }

        private sealed class Handler
        {
            public int EventType;
            public viEventHandler Callback;
            public int UserHandle;
        }

        /// <summary>
        /// A manager, find list or instrument session.
        /// </summary>
        private sealed class ViSession
        {
            public Instrument Instrument;
            public Queue<string> FindList;
            public string PendingReply;
            public readonly Dictionary<int, int> Attributes = new Dictionary<int, int>();
            public readonly Dictionary<int, int> Mechanisms = new Dictionary<int, int>();
            public readonly List<int[]> EventQueue = new List<int[]>();
            public readonly List<Handler> Handlers = new List<Handler>();
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, List<Instrument>> InstrumentFiles = new Dictionary<string, List<Instrument>>();
        private static readonly Dictionary<int, ViSession> Sessions = new Dictionary<int, ViSession>();
        private static int _nextSession = 1;
        private static int _nextContext = 1;

        public static int viOpenDefaultRM(out int vi)
        {
            lock (Sync)
            {
                vi = Add(new ViSession());
                return StatusCodes.OK;
            }
        }

        /// <summary>
        /// Matches the expression against the listed resource strings: ? is any one character,
        /// * repeats what stands before it, case-insensitive.
        /// </summary>
        public static int viFindRsrc(int sesn, string expr, out int findList, out int retCount, StringBuilder instrDesc)
        {
            // Only ? and * act as operators here; brackets, braces and | are escaped and matched
            // literally, whereas VISA's expression syntax supports them.
            var pattern = new Regex("^" + string.Concat(expr.Select(c => c == '?' ? "." : c == '*' ? "*" : Regex.Escape(c.ToString()))) + "$", RegexOptions.IgnoreCase);
            lock (Sync)
            {
                List<string> matches = Instruments().Select(i => i.ResourceName).Where(r => pattern.IsMatch(r)).ToList();
                findList = 0;
                retCount = matches.Count;
                if (matches.Count == 0)
                {
                    return StatusCodes.VI_ERROR_RSRC_NFOUND;
                }
                instrDesc.Clear().Append(matches[0]);
                findList = Add(new ViSession { FindList = new Queue<string>(matches.Skip(1)) });
                return StatusCodes.OK;
            }
        }

        public static int viClose(int vi)
        {
            lock (Sync)
            {
                // Closing removes just this handle. Unlike VISA, closing the resource manager
                // leaves the sessions opened from it open, and a closed session's exclusive lock
                // stays on the instrument.
                return Sessions.Remove(vi) ? StatusCodes.OK : StatusCodes.VI_ERROR_INV_OBJECT;
            }
        }

        public static int viFindNext(int findList, StringBuilder instrDesc)
        {
            return With(findList, list =>
            {
                if (list.FindList == null || list.FindList.Count == 0)
                {
                    return StatusCodes.VI_ERROR_RSRC_NFOUND;
                }
                instrDesc.Clear().Append(list.FindList.Dequeue());
                return StatusCodes.OK;
            });
        }

        /// <summary>
        /// Opens a listed resource, by its resource string or one of its aliases.
        /// </summary>
        public static int viOpen(int sesn, string rsrcName, int accessMode, int timeout, out int vi)
        {
            lock (Sync)
            {
                // accessMode and timeout are ignored, so EXCLUSIVE_LOCK does not lock the
                // instrument at open as it does in VISA.
                vi = 0;
                Instrument instrument = Find(rsrcName);
                if (instrument == null)
                {
                    return StatusCodes.VI_ERROR_RSRC_NFOUND;
                }
                vi = Add(new ViSession { Instrument = instrument });
                return StatusCodes.OK;
            }
        }

        public static int viGetAttribute(int vi, int attribute, out short attrState)
        {
            object value;
            int status = GetAttribute(vi, attribute, out value);
            attrState = status < StatusCodes.OK ? (short)0 : Convert.ToInt16(value);
            return status;
        }

        public static int viGetAttribute(int vi, int attribute, out int attrState)
        {
            object value;
            int status = GetAttribute(vi, attribute, out value);
            attrState = status < StatusCodes.OK ? 0 : Convert.ToInt32(value);
            return status;
        }

        public static int viGetAttribute(int vi, int attribute, StringBuilder attrState)
        {
            object value;
            int status = GetAttribute(vi, attribute, out value);
            if (status >= StatusCodes.OK)
            {
                attrState.Clear().Append(value);
            }
            return status;
        }

        /// <summary>
        /// The instrument's own attributes are read-only; any other is kept per session.
        /// </summary>
        public static int viSetAttribute(int vi, int attribute, int attrState)
        {
            return With(vi, session =>
            {
                object value;
                if (session.Instrument != null && InstrumentAttribute(session.Instrument, attribute, out value))
                {
                    return StatusCodes.VI_ERROR_ATTR_READONLY;
                }
                // Any attribute number is accepted and stored, even one that VISA would reject as
                // unsupported.
                session.Attributes[attribute] = attrState;
                return StatusCodes.OK;
            });
        }

        public static int viIn32(int vi, short space, int offset, out int val32)
        {
            byte[] data = new byte[4];
            int status = In(vi, space, offset, data);
            val32 = BitConverter.ToInt32(data, 0);
            return status;
        }

        public static int viIn64(int vi, short space, int offset, out long val64)
        {
            byte[] data = new byte[8];
            int status = In(vi, space, offset, data);
            val64 = BitConverter.ToInt64(data, 0);
            return status;
        }

        public static int viOut32(int vi, short space, int offset, int val32)
        {
            return Out(vi, space, offset, BitConverter.GetBytes(val32));
        }

        public static int viOut64(int vi, short space, int offset, long val64)
        {
            return Out(vi, space, offset, BitConverter.GetBytes(val64));
        }

        public static int viMoveIn8(int vi, short space, int offset, int length, byte[] buf8)
        {
            return MoveIn(vi, space, offset, buf8, length);
        }

        public static int viMoveIn32(int vi, short space, int offset, int length, int[] buf32)
        {
            return MoveIn(vi, space, offset, buf32, length * 4);
        }

        public static int viMoveIn64(int vi, short space, int offset, int length, long[] buf64)
        {
            return MoveIn(vi, space, offset, buf64, length * 8);
        }

        public static int viMoveOut8(int vi, short space, int offset, int length, byte[] buf8)
        {
            return MoveOut(vi, space, offset, buf8, length);
        }

        public static int viMoveOut32(int vi, short space, int offset, int length, int[] buf32)
        {
            return MoveOut(vi, space, offset, buf32, length * 4);
        }

        public static int viMoveOut64(int vi, short space, int offset, int length, long[] buf64)
        {
            return MoveOut(vi, space, offset, buf64, length * 8);
        }

        /// <summary>
        /// The alias buffer gets the instrument's first alias or, when it holds
        /// AGetAliasNumber#N, the Nth; it is left empty when there is none. As with a native
        /// buffer, no more than its capacity is written, and nothing when the call fails.
        /// </summary>
        public static int viParseRsrcEx(int sesn, string rsrcName, ref short intfType, ref short intfNum, StringBuilder rsrcClass, StringBuilder expandedUnaliasedName, StringBuilder aliasIfExists)
        {
            return With(sesn, session =>
            {
                string request = aliasIfExists.ToString();
                Instrument instrument = Find(rsrcName);
                if (instrument == null)
                {
                    return StatusCodes.VI_ERROR_RSRC_NFOUND;
                }
                aliasIfExists.Clear();
                // intfType, intfNum and rsrcClass are never filled in, unlike VISA's
                // viParseRsrcEx, which sets them.
                expandedUnaliasedName.Clear().Append(instrument.ResourceName);
                int number = request.StartsWith(AliasNumberPrefix) ? int.Parse(request.Substring(AliasNumberPrefix.Length)) : 1;
                if (number <= instrument.Aliases.Length)
                {
                    string alias = instrument.Aliases[number - 1];
                    aliasIfExists.Append(alias, 0, Math.Min(alias.Length, aliasIfExists.Capacity));
                }
                return StatusCodes.OK;
            });
        }

        /// <summary>
        /// One exclusive lock per instrument, held by one session until it unlocks.
        /// </summary>
        public static int viLock(int vi, int lockType, int timeout, string requestedKey, StringBuilder accessKey)
        {
            return WithInstrument(vi, (session, instrument) =>
            {
                // The lock is neither counted nor waited for. A repeated lock by the owner
                // succeeds without nesting, and another session fails at once rather than after
                // the timeout. lockType, requestedKey and accessKey are ignored.
                if (instrument.LockOwner != 0 && instrument.LockOwner != vi)
                {
                    return StatusCodes.VI_ERROR_RSRC_LOCKED;
                }
                instrument.LockOwner = vi;
                return StatusCodes.OK;
            });
        }

        public static int viUnlock(int vi)
        {
            return WithInstrument(vi, (session, instrument) =>
            {
                // Unlocking a session that holds no lock succeeds here, where VISA reports an
                // error, and one unlock always frees the instrument however often it was locked.
                if (instrument.LockOwner == vi)
                {
                    instrument.LockOwner = 0;
                }
                return StatusCodes.OK;
            });
        }

        /// <summary>
        /// *IDN? queues the instrument's reply; anything else is accepted and ignored.
        /// </summary>
        public static int viPrintf(int vi, string writeFmt)
        {
            return WithInstrument(vi, (session, instrument) =>
            {
                // Only *IDN? produces a reply, and format specifiers are not expanded. An
                // instrument with an empty IDN reply queues nothing, so the following read times
                // out.
                if (writeFmt.Trim().Equals("*IDN?", StringComparison.OrdinalIgnoreCase) && instrument.IdnReply.Length > 0)
                {
                    session.PendingReply = instrument.IdnReply + "\n";
                }
                return StatusCodes.OK;
            });
        }

        /// <summary>
        /// Reads the queued reply (%t: up to and with the terminator); nothing queued is a timeout.
        /// </summary>
        public static int viScanf(int vi, string readFmt, StringBuilder arg)
        {
            return With(vi, session =>
            {
                if (session.PendingReply == null)
                {
                    return StatusCodes.VI_ERROR_TMO;
                }
                // readFmt is ignored, and the whole pending reply, terminator included, is
                // returned.
                arg.Clear().Append(session.PendingReply);
                session.PendingReply = null;
                return StatusCodes.OK;
            });
        }

        public static int viInstallHandler(int vi, int eventType, viEventHandler handler, int userHandle)
        {
            return With(vi, session =>
            {
                session.Handlers.Add(new Handler { EventType = eventType, Callback = handler, UserHandle = userHandle });
                return StatusCodes.OK;
            });
        }

        public static int viEnableEvent(int vi, int eventType, short mechanism, int context)
        {
            return With(vi, session =>
            {
                session.Mechanisms[eventType] = Mechanisms(session, eventType) | (mechanism & 0xFFFF);
                return StatusCodes.OK;
            });
        }

        public static int viDisableEvent(int vi, int eventType, short mechanism)
        {
            return With(vi, session =>
            {
                session.Mechanisms[eventType] = Mechanisms(session, eventType) & ~(mechanism & 0xFFFF);
                return StatusCodes.OK;
            });
        }

        /// <summary>
        /// Takes the first queued event of the type, waiting up to timeout milliseconds for one.
        /// </summary>
        public static int viWaitOnEvent(int vi, int inEventType, int timeout, ref int outEventType, ref int outContext)
        {
            // With VI_TMO_INFINITE (-1) the deadline is already past, so the call times out at
            // once instead of waiting forever unless a matching event is already queued. An event
            // type that was never enabled for queuing also just times out here, rather than giving
            // VISA's not-enabled error.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            int[] queued = null;
            int status = With(vi, session =>
            {
                while ((queued = session.EventQueue.FirstOrDefault(e => e[0] == inEventType)) == null)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        return StatusCodes.VI_ERROR_TMO;
                    }
                    Monitor.Wait(Sync, left);
                }
                session.EventQueue.Remove(queued);
                return StatusCodes.OK;
            });
            if (queued != null)
            {
                outEventType = queued[0];
                outContext = queued[1];
            }
            return status;
        }

        private static int Add(ViSession session)
        {
            int vi = _nextSession++;
            Sessions[vi] = session;
            return vi;
        }

        /// <summary>
        /// Runs the action on the session under the lock; an unknown session is an invalid object.
        /// </summary>
        private static int With(int vi, Func<ViSession, int> action)
        {
            lock (Sync)
            {
                ViSession session;
                return Sessions.TryGetValue(vi, out session) ? action(session) : StatusCodes.VI_ERROR_INV_OBJECT;
            }
        }

        private static int WithInstrument(int vi, Func<ViSession, Instrument, int> action)
        {
            return With(vi, session => session.Instrument == null ? StatusCodes.VI_ERROR_INV_OBJECT : action(session, session.Instrument));
        }

        private static Instrument Find(string name)
        {
            return Instruments().FirstOrDefault(i => string.Equals(i.ResourceName, name, StringComparison.OrdinalIgnoreCase)
                || i.Aliases.Contains(name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The instruments of the file in use, each file read once, so their state lasts.
        /// </summary>
        private static List<Instrument> Instruments()
        {
            string path = Environment.GetEnvironmentVariable("AGVISA_INSTRUMENTS");
            path = Path.GetFullPath(string.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "instruments.txt") : path);
            List<Instrument> instruments;
            if (!InstrumentFiles.TryGetValue(path, out instruments))
            {
                instruments = File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(Parse).ToList();
                InstrumentFiles[path] = instruments;
            }
            return instruments;
        }

        private static Instrument Parse(string line)
        {
            string[] fields = line.Split('|').Select(f => f.Trim()).ToArray();
            var instrument = new Instrument
            {
                ResourceName = fields[0],
                ModelCode = (short)Number(fields[1]),
                ModelName = fields[2],
                Slot = (short)Number(fields[3]),
                Aliases = List(fields[4]),
                IdnReply = fields[5],
                Events = List(fields[6]).Select(e => (int)Number(e)).ToArray()
            };
            foreach (string preset in List(fields[7]))
            {
                string[] parts = preset.Split(':', '=');
                Write(instrument, (short)Number(parts[0]), (int)Number(parts[1]), BitConverter.GetBytes((int)Number(parts[2])));
            }
            return instrument;
        }

        private static string[] List(string field)
        {
            return field.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
        }

        private static long Number(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(text.Substring(2), 16) : long.Parse(text);
        }

        /// <summary>
        /// An attribute of the instrument's line, or of its USB resource string
        /// (USB0::vendor::product::serial::interface::INSTR), else one set on the session.
        /// </summary>
        private static int GetAttribute(int vi, int attribute, out object value)
        {
            object found = null;
            int status = With(vi, session =>
            {
                int kept;
                if (session.Instrument != null && InstrumentAttribute(session.Instrument, attribute, out found))
                {
                    return StatusCodes.OK;
                }
                if (session.Attributes.TryGetValue(attribute, out kept))
                {
                    found = kept;
                    return StatusCodes.OK;
                }
                return StatusCodes.VI_ERROR_NSUP_ATTR;
            });
            value = found;
            return status;
        }

        private static bool InstrumentAttribute(Instrument instrument, int attribute, out object value)
        {
            string[] usb = instrument.ResourceName.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ? instrument.ResourceName.Split(new[] { "::" }, StringSplitOptions.None) : new string[0];
            switch (attribute)
            {
                case viAttr.VI_ATTR_RSRC_NAME: value = instrument.ResourceName; break;
                case viAttr.VI_ATTR_MODEL_CODE: value = instrument.ModelCode; break;
                case viAttr.VI_ATTR_MODEL_NAME: value = instrument.ModelName; break;
                case viAttr.VI_ATTR_SLOT: value = instrument.Slot; break;
                case viAttr.VI_ATTR_USB_INTFC_NUM: value = usb.Length > 4 ? (object)Number(usb[4]) : null; break;
                case viAttr.VI_ATTR_USB_SERIAL_NUM: value = usb.Length > 4 ? (object)Number(usb[3]) : null; break;
                default: value = null; break;
            }
            return value != null;
        }

        private static int In(int vi, short space, int offset, byte[] data)
        {
            return WithInstrument(vi, (session, instrument) =>
            {
                for (int i = 0; i < data.Length; i++)
                {
                    byte value;
                    instrument.Memory.TryGetValue(Address(space, offset + i), out value);
                    data[i] = value;
                }
                return StatusCodes.OK;
            });
        }

        /// <summary>
        /// Writes the bytes and raises the instrument's events in every session open on it: an
        /// enabled queue keeps them, an enabled handler is called.
        /// </summary>
        private static int Out(int vi, short space, int offset, byte[] data)
        {
            return WithInstrument(vi, (session, instrument) =>
            {
                Write(instrument, space, offset, data);
                // Every write raises all events listed for the instrument, at any address, once
                // per event type and open session. Handlers run synchronously on the writing
                // thread while the lock is held.
                foreach (KeyValuePair<int, ViSession> open in Sessions.Where(s => s.Value.Instrument == instrument).ToList())
                {
                    foreach (int eventType in instrument.Events)
                    {
                        int context = _nextContext++;
                        if ((Mechanisms(open.Value, eventType) & VI_QUEUE) != 0)
                        {
                            open.Value.EventQueue.Add(new[] { eventType, context });
                            Monitor.PulseAll(Sync);
                        }
                        if ((Mechanisms(open.Value, eventType) & VI_HNDLR) != 0)
                        {
                            foreach (Handler handler in open.Value.Handlers.Where(h => h.EventType == eventType).ToList())
                            {
                                handler.Callback(open.Key, eventType, context, handler.UserHandle);
                            }
                        }
                    }
                }
                return StatusCodes.OK;
            });
        }

        private static int Mechanisms(ViSession session, int eventType)
        {
            int mechanisms;
            session.Mechanisms.TryGetValue(eventType, out mechanisms);
            return mechanisms;
        }

        private static void Write(Instrument instrument, short space, int offset, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                instrument.Memory[Address(space, offset + i)] = data[i];
            }
        }

        private static long Address(short space, int offset)
        {
            return ((long)space << 32) | (uint)offset;
        }

        private static int MoveIn(int vi, short space, int offset, Array buffer, int byteCount)
        {
            byte[] data = new byte[byteCount];
            int status = In(vi, space, offset, data);
            Buffer.BlockCopy(data, 0, buffer, 0, byteCount);
            return status;
        }

        private static int MoveOut(int vi, short space, int offset, Array buffer, int byteCount)
        {
            byte[] data = new byte[byteCount];
            Buffer.BlockCopy(buffer, 0, data, 0, byteCount);
            return Out(vi, space, offset, data);
        }
    }
}
