// Stands in for the Net.Sf.Pkcs11 wrapper's attribute and object classes that the eID reader uses
// to search a token and read its data objects.
using System;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
    public abstract class P11Attribute
    {
        protected P11Attribute(CKA type)
        {
            Type = type;
        }

        public CKA Type { get; }
    }

    public class ByteArrayAttribute : P11Attribute
    {
        public ByteArrayAttribute(CKA type) : base(type)
        {
        }

        public byte[] Value { get; set; }

        /// <summary>
        /// A CK_ULONG attribute (CKA_CLASS) given as bytes is read as a number and handed on at the
        /// platform's native CK_ULONG size; any other attribute goes as its bytes.
        /// </summary>
        internal IObjectAttribute ToInterop(IObjectAttributeFactory factory)
        {
            if (Type == CKA.CLASS)
            {
                ulong number = Value.Length == 8 ? BitConverter.ToUInt64(Value, 0) : BitConverter.ToUInt32(Value, 0);
                return factory.Create((ulong)Type, number);
            }
            return factory.Create((ulong)Type, Value);
        }
    }

    public class CharArrayAttribute : P11Attribute
    {
        private readonly string _value;

        internal CharArrayAttribute(CKA type, string value) : base(type)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public class P11Object
    {
    }

    public class Storage : P11Object
    {
        public CharArrayAttribute Label { get; protected set; }
    }

    public class Data : Storage
    {
        internal Data(string label, byte[] value)
        {
            Label = new CharArrayAttribute(CKA.LABEL, label);
            Value = new ByteArrayAttribute(CKA.VALUE) { Value = value };
        }

        public ByteArrayAttribute Value { get; }
    }
}
