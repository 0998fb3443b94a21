/*
 * Replaces the PKCS#11 wrapper library (namespace pkcsharp11) with the members the manager calls:
 * a module and its slots, tokens and sessions. The work is handed on to Pkcs11Interop; its errors come
 * out as TokenException with the PKCS#11 return value, and a call after Finalize_ as CKR_CRYPTOKI_NOT_INITIALIZED,
 * as a finalized module answers.
 */
using System;
using System.Linq;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using pkcsharp11.Objects;
using pkcsharp11.Wrapper;
using CKR = pkcsharp11.Wrapper.CKR;
using CKS = pkcsharp11.Wrapper.CKS;

namespace pkcsharp11
{
    public class TokenException : Exception
    {
        public CKR ErrorCode { get; private set; }

        public TokenException(CKR errorCode)
            : base(((Net.Pkcs11Interop.Common.CKR)(ulong)errorCode).ToString())
        {
            ErrorCode = errorCode;
        }

        internal static T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Pkcs11Exception ex)
            {
                throw new TokenException((CKR)(ulong)ex.RV);
            }
            catch (ObjectDisposedException)
            {
                throw new TokenException((CKR)(ulong)Net.Pkcs11Interop.Common.CKR.CKR_CRYPTOKI_NOT_INITIALIZED);
            }
        }

        internal static void Call(Action call)
        {
            Call<object>(() => { call(); return null; });
        }
    }

    public class Module
    {
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private readonly string path;
        private IPkcs11Library library;

        private Module(string path)
        {
            this.path = path;
        }

        public static Module GetInstance(string path)
        {
            return new Module(path);
        }

        /// <summary>
        /// Loads the module and initializes it; a module that cannot be loaded is CKR_GENERAL_ERROR.
        /// </summary>
        public void Initialize()
        {
            try
            {
                library = TokenException.Call(() => Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, path, AppType.MultiThreaded));
            }
            catch (Exception ex) when (!(ex is TokenException))
            {
                throw new TokenException(CKR.CKR_GENERAL_ERROR);
            }
        }

        public void Finalize_()
        {
            library.Dispose();
        }

        public Slot[] GetSlotList(bool tokenPresent)
        {
            return TokenException.Call(() => library.GetSlotList(tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent))
                .Select(s => new Slot(s)).ToArray();
        }

        /// <summary>
        /// The id of the slot with an event, or null when there is none.
        /// </summary>
        public uint? GetSlotEvent(bool dontBlock)
        {
            bool occurred = false;
            ulong slotId = 0;
            TokenException.Call(() => library.WaitForSlotEvent(dontBlock ? WaitType.NonBlocking : WaitType.Blocking, out occurred, out slotId));
            return occurred ? (uint?)slotId : null;
        }
    }

    public class Slot
    {
        private readonly ISlot slot;

        internal Slot(ISlot slot)
        {
            this.slot = slot;
        }

        public ulong SlotId
        {
            get { return slot.SlotId; }
        }

        /// <summary>
        /// Read anew on each call, so IsTokenPresent follows the card.
        /// </summary>
        public SlotInfo SlotInfo
        {
            get { return new SlotInfo(TokenException.Call(() => slot.GetSlotInfo())); }
        }

        public Token Token
        {
            get { return new Token(slot); }
        }
    }

    public class SlotInfo
    {
        private readonly ISlotInfo info;

        internal SlotInfo(ISlotInfo info)
        {
            this.info = info;
        }

        public string SlotDescription
        {
            get { return info.SlotDescription; }
        }

        public bool IsTokenPresent
        {
            get { return info.SlotFlags.TokenPresent; }
        }
    }

    public class Token
    {
        private readonly ISlot slot;

        internal Token(ISlot slot)
        {
            this.slot = slot;
        }

        public TokenInfo TokenInfo
        {
            get { return new TokenInfo(TokenException.Call(() => slot.GetTokenInfo())); }
        }

        public Session OpenSession(bool readOnly)
        {
            return new Session(TokenException.Call(() => slot.OpenSession(readOnly ? SessionType.ReadOnly : SessionType.ReadWrite)));
        }
    }

    public class TokenInfo
    {
        private readonly ITokenInfo info;

        internal TokenInfo(ITokenInfo info)
        {
            this.info = info;
        }

        public string Label { get { return info.Label; } }
        public string ManufacturerID { get { return info.ManufacturerId; } }
        public string Model { get { return info.Model; } }
        public string SerialNumber { get { return info.SerialNumber; } }
        public string HardwareVersion { get { return info.HardwareVersion; } }
        public string FirmwareVersion { get { return info.FirmwareVersion; } }

        /// <summary>
        /// long.MaxValue when the module does not tell it (CK_UNAVAILABLE_INFORMATION).
        /// </summary>
        public long FreePublicMemory
        {
            get { return info.FreePublicMemory > long.MaxValue ? long.MaxValue : (long)info.FreePublicMemory; }
        }

        public bool UserPinInitialized { get { return info.TokenFlags.UserPinInitialized; } }
        public bool TokenInitialized { get { return info.TokenFlags.TokenInitialized; } }
        public bool UserPinLocked { get { return info.TokenFlags.UserPinLocked; } }
        public bool UserPinToBeChanged { get { return info.TokenFlags.UserPinToBeChanged; } }
        public bool UserPinFinalTry { get { return info.TokenFlags.UserPinFinalTry; } }
        public bool UserPinCountLow { get { return info.TokenFlags.UserPinCountLow; } }
    }

    public class SessionInfo
    {
        internal SessionInfo(CKS state)
        {
            State = state;
        }

        public CKS State { get; private set; }
    }

    public class Session
    {
        internal readonly ISession session;

        internal Session(ISession session)
        {
            this.session = session;
        }

        public SessionInfo SessionInfo
        {
            get { return new SessionInfo((CKS)(ulong)TokenException.Call(() => session.GetSessionInfo()).State); }
        }

        public void Login(UserType userType, char[] pin)
        {
            TokenException.Call(() => session.Login((CKU)(ulong)userType, Encoding.UTF8.GetBytes(pin)));
        }

        public void Logout()
        {
            TokenException.Call(() => session.Logout());
        }

        public void SetPIN(char[] oldPin, char[] newPin)
        {
            TokenException.Call(() => session.SetPin(Encoding.UTF8.GetBytes(oldPin), Encoding.UTF8.GetBytes(newPin)));
        }

        public void FindObjectsInit(PKCS11Attribute[] template)
        {
            TokenException.Call(() => session.FindObjectsInit(PKCS11Attribute.ToInterop(template)));
        }

        public PKCS11Object[] FindObjects(int maxCount)
        {
            return TokenException.Call(() => session.FindObjects(maxCount)).Select(h => PKCS11Object.Read(this, h)).ToArray();
        }

        public void FindObjectsFinal()
        {
            TokenException.Call(() => session.FindObjectsFinal());
        }

        public void CreateObject(PKCS11Attribute[] attributes)
        {
            TokenException.Call(() => session.CreateObject(PKCS11Attribute.ToInterop(attributes)));
        }

        public void DestroyObject(PKCS11Object obj)
        {
            TokenException.Call(() => session.DestroyObject(obj.handle));
        }

        public void SetAttributeValue(PKCS11Object obj, PKCS11Attribute[] attributes)
        {
            obj.SetAttributeValue(attributes);
        }
    }
}
