// Stand-in for the Net.Sf.Pkcs11 wrapper (not served by any registry): only the members that
// Caldania.DigitalSignature calls, each handing the work on to Pkcs11Interop 5.3.0.
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Sf.Pkcs11.Objects;

namespace Net.Sf.Pkcs11
{
    /// <summary>A PKCS#11 module, loaded once per path and shared by its callers.</summary>
    public class Module
    {
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private static readonly Dictionary<string, Module> modules = new Dictionary<string, Module>();
        private readonly IPkcs11Library library;

        private Module(string path)
        {
            library = Call(() => Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, path, AppType.MultiThreaded));
        }

        public static Module GetInstance(string path)
        {
            lock (modules)
            {
                if (!modules.TryGetValue(path, out var module))
                    modules[path] = module = new Module(path);
                return module;
            }
        }

        public Slot[] GetSlotList(bool tokenPresent) =>
            Call(() => library.GetSlotList(tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent).Select(s => new Slot(s)).ToArray());

        /// <summary>Runs a Pkcs11Interop call, turning its error into a <see cref="PKCS11Exception"/> with the CKR.</summary>
        internal static T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Pkcs11Exception ex)
            {
                throw new Wrapper.PKCS11Exception((Wrapper.CKR)(uint)ex.RV, ex.Message);
            }
        }

        internal static void Call(Action call) => Call(() => { call(); return true; });
    }

    public class Slot
    {
        private readonly ISlot slot;

        internal Slot(ISlot slot) { this.slot = slot; }

        public Session OpenSession(bool readOnly) =>
            new Session(Module.Call(() => slot.OpenSession(readOnly ? SessionType.ReadOnly : SessionType.ReadWrite)));
    }

    public class Session
    {
        private readonly ISession session;

        internal Session(ISession session) { this.session = session; }

        public void Login(string pin) => Module.Call(() => session.Login(CKU.CKU_USER, pin));

        public void Logout() => Module.Call(() => session.Logout());

        public void CloseSession() => Module.Call(() => session.Dispose());

        public void FindObjectsInit(P11Attribute[] template) =>
            Module.Call(() => session.FindObjectsInit(template.Select(a => Module.Factories.ObjectAttributeFactory.Create(a.Type, a.Value)).ToList()));

        /// <summary>At most <paramref name="count"/> objects, each as the class its CKA_CLASS and CKA_KEY_TYPE give.</summary>
        public P11Object[] FindObjects(int count) => Module.Call(() => session.FindObjects(count).Select(Read).ToArray());

        public void FindObjectsFinal() => Module.Call(() => session.FindObjectsFinal());

        /// <summary>Signs data with the key, mechanism CKM_RSA_PKCS.</summary>
        public byte[] Sign(Key key, byte[] data) =>
            Module.Call(() => session.Sign(Module.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS), key.Handle, data));

        private IObjectAttribute Get(IObjectHandle handle, CKA type) =>
            session.GetAttributeValue(handle, new List<CKA> { type })[0];

        private P11Object Read(IObjectHandle handle)
        {
            var cls = (CKO)Get(handle, CKA.CKA_CLASS).GetValueAsUlong();
            if (cls == CKO.CKO_CERTIFICATE)
                return new X509PublicKeyCertificate(handle, Get(handle, CKA.CKA_VALUE).GetValueAsByteArray(), Get(handle, CKA.CKA_ID).GetValueAsByteArray());
            if (cls == CKO.CKO_PRIVATE_KEY && (CKK)Get(handle, CKA.CKA_KEY_TYPE).GetValueAsUlong() == CKK.CKK_RSA)
                return new RSAPrivateKey(handle, Get(handle, CKA.CKA_ID).GetValueAsByteArray(), Get(handle, CKA.CKA_LABEL).GetValueAsString());
            return new P11Object(handle);
        }
    }
}

namespace Net.Sf.Pkcs11.Objects
{
    public class P11Attribute
    {
        internal CKA Type { get; }
        internal ulong Value { get; }

        internal P11Attribute(CKA type, ulong value)
        {
            Type = type;
            Value = value;
        }
    }

    public class ObjectClassAttribute : P11Attribute
    {
        public ObjectClassAttribute(Wrapper.CKO objectClass) : base(CKA.CKA_CLASS, (ulong)objectClass) { }
    }

    public class KeyTypeAttribute : P11Attribute
    {
        public KeyTypeAttribute(Wrapper.CKK keyType) : base(CKA.CKA_KEY_TYPE, (ulong)keyType) { }
    }

    public class ByteArrayAttribute
    {
        public byte[] Value { get; }

        internal ByteArrayAttribute(byte[] value) { Value = value; }
    }

    public class P11Object
    {
        internal IObjectHandle Handle { get; }

        public uint hObj => (uint)Handle.ObjectId;

        internal P11Object(IObjectHandle handle) { Handle = handle; }
    }

    public class X509PublicKeyCertificate : P11Object
    {
        public ByteArrayAttribute Value { get; }
        public ByteArrayAttribute Id { get; }

        internal X509PublicKeyCertificate(IObjectHandle handle, byte[] value, byte[] id) : base(handle)
        {
            Value = new ByteArrayAttribute(value);
            Id = new ByteArrayAttribute(id);
        }
    }

    public class Key : P11Object
    {
        public ByteArrayAttribute Id { get; }

        internal Key(IObjectHandle handle, byte[] id) : base(handle) { Id = new ByteArrayAttribute(id); }
    }

    public class RSAPrivateKey : Key
    {
        public string Label { get; }

        internal RSAPrivateKey(IObjectHandle handle, byte[] id, string label) : base(handle, id) { Label = label; }
    }
}

namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// Only these four codes are named in this stub. Any other code a token returns still casts
    /// through but prints as a bare number, whereas the library's enum names the full PKCS#11
    /// return-value set.
    /// </summary>
    public enum CKR : uint
    {
        OK = 0x0,
        PIN_INCORRECT = 0xA0,
        PIN_INVALID = 0xA1,
        PIN_LOCKED = 0xA4
    }

    public enum CKO : ulong
    {
        CERTIFICATE = 0x1,
        PRIVATE_KEY = 0x3
    }

    public enum CKK : ulong
    {
        RSA = 0x0
    }

    /// <summary>A PKCS#11 error, carrying its CKR.</summary>
    public class PKCS11Exception : Exception
    {
        public CKR ErrorCode { get; }

        public PKCS11Exception(CKR errorCode, string message) : base(message) { ErrorCode = errorCode; }
    }
}
