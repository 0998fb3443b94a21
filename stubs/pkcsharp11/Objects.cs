/*
 * Replaces the PKCS#11 wrapper library's objects and attributes (namespace pkcsharp11.Objects) with the
 * members the manager calls. FindObjects makes each object by its class: Data, X509PublicKeyCertificate,
 * RSAPrivateKey, or a plain PKCS11Object; an attribute the module does not have reads as null.
 * The card's middleware lets a data object's CKA_VALUE change; SoftHSM, its stand-in, answers
 * CKR_ATTRIBUTE_READ_ONLY. Data.SetAttributeValue gives the card's behaviour on it: it makes the object
 * again with the merged attributes, destroys the old one and takes over the new handle.
 */
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using pkcsharp11.Wrapper;
using A = Net.Pkcs11Interop.Common.CKA;

namespace pkcsharp11.Objects
{
    public abstract class PKCS11Attribute
    {
        internal readonly ulong type;

        protected PKCS11Attribute(ulong type)
        {
            this.type = type;
        }

        internal abstract IObjectAttribute ToInterop(IObjectAttributeFactory factory);

        internal static List<IObjectAttribute> ToInterop(PKCS11Attribute[] attributes)
        {
            return attributes.Select(a => a.ToInterop(Module.Factories.ObjectAttributeFactory)).ToList();
        }
    }

    public class ObjectClassAttribute : PKCS11Attribute
    {
        private readonly CKO value;

        public ObjectClassAttribute(CKO value) : base((ulong)A.CKA_CLASS)
        {
            this.value = value;
        }

        internal override IObjectAttribute ToInterop(IObjectAttributeFactory factory)
        {
            return factory.Create(type, (ulong)value);
        }
    }

    public class BooleanAttribute : PKCS11Attribute
    {
        public bool Value { get; private set; }

        public BooleanAttribute(CKA type, bool value) : this((ulong)type, value) { }

        internal BooleanAttribute(ulong type, bool value) : base(type)
        {
            Value = value;
        }

        internal override IObjectAttribute ToInterop(IObjectAttributeFactory factory)
        {
            return factory.Create(type, Value);
        }
    }

    public class ByteArrayAttribute : PKCS11Attribute
    {
        public byte[] Value { get; private set; }

        public ByteArrayAttribute(CKA type, byte[] value) : this((ulong)type, value) { }

        internal ByteArrayAttribute(ulong type, byte[] value) : base(type)
        {
            Value = value;
        }

        internal override IObjectAttribute ToInterop(IObjectAttributeFactory factory)
        {
            return factory.Create(type, Value);
        }
    }

    public class CharArrayAttribute : PKCS11Attribute
    {
        private readonly char[] value;

        public CharArrayAttribute(CKA type, char[] value) : this((ulong)type, value) { }

        internal CharArrayAttribute(ulong type, char[] value) : base(type)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return new string(value);
        }

        internal override IObjectAttribute ToInterop(IObjectAttributeFactory factory)
        {
            return factory.Create(type, ToString());
        }
    }

    public class PKCS11Object
    {
        internal Session session;
        internal IObjectHandle handle;
        /// <summary>The attributes read from the module; null where it does not have one.</summary>
        internal Dictionary<ulong, IObjectAttribute> values = new Dictionary<ulong, IObjectAttribute>();

        internal virtual A[] Types
        {
            get { return new A[0]; }
        }

        internal static PKCS11Object Read(Session session, IObjectHandle handle)
        {
            List<IObjectAttribute> kind = session.session.GetAttributeValue(handle,
                new List<A> { A.CKA_CLASS, A.CKA_CERTIFICATE_TYPE, A.CKA_KEY_TYPE });
            ulong objectClass = kind[0].GetValueAsUlong();
            PKCS11Object obj;
            if (objectClass == (ulong)CKO.CKO_DATA)
                obj = new Data();
            else if (objectClass == (ulong)CKO.CKO_CERTIFICATE && !kind[1].CannotBeRead && kind[1].GetValueAsUlong() == 0)
                obj = new X509PublicKeyCertificate();
            else if (objectClass == (ulong)CKO.CKO_PRIVATE_KEY && !kind[2].CannotBeRead && kind[2].GetValueAsUlong() == 0)
                obj = new RSAPrivateKey();
            else
                obj = new PKCS11Object();
            obj.session = session;
            obj.handle = handle;
            obj.Load();
            return obj;
        }

        internal void Load()
        {
            values.Clear();
            if (Types.Length == 0)
                return;
            foreach (IObjectAttribute a in TokenException.Call(() => session.session.GetAttributeValue(handle, Types.ToList())))
                values[a.Type] = a.CannotBeRead ? null : a;
        }

        internal virtual void SetAttributeValue(PKCS11Attribute[] attributes)
        {
            TokenException.Call(() => session.session.SetAttributeValue(handle, PKCS11Attribute.ToInterop(attributes)));
            Load();
        }

        private IObjectAttribute Get(A type)
        {
            IObjectAttribute a;
            return values.TryGetValue((ulong)type, out a) ? a : null;
        }

        protected ByteArrayAttribute Bytes(A type)
        {
            IObjectAttribute a = Get(type);
            return a == null ? null : new ByteArrayAttribute((ulong)type, a.GetValueAsByteArray());
        }

        protected BooleanAttribute Flag(A type)
        {
            IObjectAttribute a = Get(type);
            return a == null ? null : new BooleanAttribute((ulong)type, a.GetValueAsBool());
        }

        protected CharArrayAttribute Chars(A type)
        {
            IObjectAttribute a = Get(type);
            return a == null ? null : new CharArrayAttribute((ulong)type, a.GetValueAsString().ToCharArray());
        }
    }

    public class Data : PKCS11Object
    {
        internal override A[] Types
        {
            get { return new[] { A.CKA_CLASS, A.CKA_TOKEN, A.CKA_PRIVATE, A.CKA_LABEL, A.CKA_APPLICATION, A.CKA_VALUE }; }
        }

        public CharArrayAttribute Label { get { return Chars(A.CKA_LABEL); } }
        public BooleanAttribute Token { get { return Flag(A.CKA_TOKEN); } }
        public BooleanAttribute Private { get { return Flag(A.CKA_PRIVATE); } }
        public ByteArrayAttribute Value { get { return Bytes(A.CKA_VALUE); } }

        internal override void SetAttributeValue(PKCS11Attribute[] attributes)
        {
            try
            {
                base.SetAttributeValue(attributes);
            }
            catch (TokenException ex) when (ex.ErrorCode == CKR.CKR_ATTRIBUTE_READ_ONLY)
            {
                List<IObjectAttribute> merged = values
                    .Where(v => v.Value != null && !attributes.Any(a => a.type == v.Key))
                    .Select(v => v.Value).ToList();
                merged.AddRange(PKCS11Attribute.ToInterop(attributes));
                IObjectHandle created = TokenException.Call(() => session.session.CreateObject(merged));
                TokenException.Call(() => session.session.DestroyObject(handle));
                handle = created;
                Load();
            }
        }
    }

    public class X509PublicKeyCertificate : PKCS11Object
    {
        internal override A[] Types
        {
            get { return new[] { A.CKA_ID, A.CKA_LABEL, A.CKA_VALUE }; }
        }

        public ByteArrayAttribute Id { get { return Bytes(A.CKA_ID); } }
        public CharArrayAttribute Label { get { return Chars(A.CKA_LABEL); } }
        public ByteArrayAttribute Value { get { return Bytes(A.CKA_VALUE); } }
    }

    public class RSAPrivateKey : PKCS11Object
    {
        internal override A[] Types
        {
            get
            {
                return new[] { A.CKA_LABEL, A.CKA_ID, A.CKA_TOKEN, A.CKA_PRIVATE, A.CKA_MODIFIABLE, A.CKA_DERIVE, A.CKA_LOCAL,
                    A.CKA_SENSITIVE, A.CKA_DECRYPT, A.CKA_SIGN, A.CKA_SIGN_RECOVER, A.CKA_UNWRAP, A.CKA_ALWAYS_SENSITIVE,
                    A.CKA_EXTRACTABLE, A.CKA_NEVER_EXTRACTABLE, A.CKA_WRAP_WITH_TRUSTED, A.CKA_ALWAYS_AUTHENTICATE,
                    A.CKA_MODULUS, A.CKA_PUBLIC_EXPONENT };
            }
        }

        public CharArrayAttribute Label { get { return Chars(A.CKA_LABEL); } }
        public ByteArrayAttribute Id { get { return Bytes(A.CKA_ID); } }
        public BooleanAttribute Token { get { return Flag(A.CKA_TOKEN); } }
        public BooleanAttribute Private { get { return Flag(A.CKA_PRIVATE); } }
        public BooleanAttribute Modifiable { get { return Flag(A.CKA_MODIFIABLE); } }
        public BooleanAttribute Derive { get { return Flag(A.CKA_DERIVE); } }
        public BooleanAttribute Local { get { return Flag(A.CKA_LOCAL); } }
        public BooleanAttribute Sensitive { get { return Flag(A.CKA_SENSITIVE); } }
        public BooleanAttribute Decrypt { get { return Flag(A.CKA_DECRYPT); } }
        public BooleanAttribute Sign { get { return Flag(A.CKA_SIGN); } }
        public BooleanAttribute SignRecover { get { return Flag(A.CKA_SIGN_RECOVER); } }
        public BooleanAttribute UnWrap { get { return Flag(A.CKA_UNWRAP); } }
        public BooleanAttribute AlwaysSensitive { get { return Flag(A.CKA_ALWAYS_SENSITIVE); } }
        public BooleanAttribute Extractable { get { return Flag(A.CKA_EXTRACTABLE); } }
        public BooleanAttribute NeverExtractable { get { return Flag(A.CKA_NEVER_EXTRACTABLE); } }
        public BooleanAttribute WrapWithTrusted { get { return Flag(A.CKA_WRAP_WITH_TRUSTED); } }
        public BooleanAttribute AlwaysAuthenticate { get { return Flag(A.CKA_ALWAYS_AUTHENTICATE); } }
        public ByteArrayAttribute Modulus { get { return Bytes(A.CKA_MODULUS); } }
        public ByteArrayAttribute PublicExponent { get { return Bytes(A.CKA_PUBLIC_EXPONENT); } }
    }
}
