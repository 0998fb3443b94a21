/*
 * Reads Java Card RMI details out of a select reply. The bytes are parsed with TLV, the element
 * tagged 0x6F is searched for a child 0x6E, and that child is searched for a child 0x5E. The 0x5E
 * value holds a two-byte version, the invoke instruction byte and, after a 0x81 marker, the remote
 * reference id followed by three length-prefixed UTF-8 strings. The version and the reference id
 * are each stored as a 16-bit value and as its high and low bytes, and every setter updates the
 * other side so the three fields agree. When a tag or the 0x81 marker is missing, parsing stops
 * and the remaining fields keep their defaults.
 */
using System;
using System.Text;

namespace DorvoVel
{
    /* This JCRMI class has the Java Card RMI version and invoke instruction! */
    class JCRMI
    {
        // variables

        ushort version_;
        byte version_H_;
        byte version_L_;

        public byte invoke_ins; // public

        ushort remote_ref_id_;
        byte remote_ref_id_H_;
        byte remote_ref_id_L_;

        /// <summary>
        /// These lengths, read from the reply, also locate the next length byte in the parsed data.
        /// </summary>
        int hash_modifier_length;
        public string hash_modifier;

        int pkg_name_length;
        public string package_name;

        int class_name_length;
        public string class_name;


        const byte fci_tag = 0x6F;
        const byte application_data_tag = 0x6E;
        const byte jc_rmi_data_tag = 0x5E;

        const byte normal_tag = 0x81;


        /// <summary>
        /// Setting the whole value also splits it: 0x0201 stores 0x02 in version_H_ and 0x01 in
        /// version_L_.
        /// </summary>
        public ushort version
        {
            get
            {
                return version_;
            }
            set
            {
                version_ = value;
                version_H_ = (byte)((value & 0xFF00) >> 8);
                version_L_ = (byte)(value & 0xFF);
            }
        }

        public byte version_H
        {
            get
            {
                return version_H_;
            }
            set
            {
                version_H_ = value;
                // Keeps the low byte and replaces the high byte: with version_ at 0x0201, setting
                // 0x03 gives 0x0301.
                version_ = (ushort)(version_ & 0xFF);
                version_ = (ushort)(version_ | (ushort)(0xFF00 & (value << 8)));
            }
        }

        public byte version_L
        {
            get
            {
                return version_L_;
            }
            set
            {
                version_L_ = value;
                // Keeps the high byte and replaces the low byte: 0x0201 with 0x05 becomes 0x0205.
                version_ = (ushort)(version_ & 0xFF00);
                version_ = (ushort)(version_ | (ushort)(0xFF & value));
            }
        }

        /// <summary>
        /// Uses the same split-and-merge scheme as version, applied to the remote reference id.
        /// </summary>
        public ushort remote_ref_id
        {
            get
            {
                return remote_ref_id_;
            }
            set
            {
                this.remote_ref_id_ = value;
                this.remote_ref_id_H_ = (byte)((value & 0xFF00) >> 8);
                this.remote_ref_id_L_ = (byte)(value & 0xFF);
            }
        }

        public byte remote_ref_id_H
        {
            get
            {
                return remote_ref_id_H_;
            }
            set
            {
                remote_ref_id_H_ = value;
                remote_ref_id_ = (ushort)(remote_ref_id_ & 0xFF);
                remote_ref_id_ = (ushort)(remote_ref_id_ | (ushort)(0xFF00 & (value << 8)));
            }
        }

        public byte remote_ref_id_L
        {
            get
            {
                return remote_ref_id_L_;
            }
            set
            {
                remote_ref_id_L_ = value;
                remote_ref_id_ = (ushort)(remote_ref_id_ & 0xFF00);
                remote_ref_id_ = (ushort)(remote_ref_id_ | (ushort)(0xFF & value));
            }
        }

        /// <summary>
        /// Fills every field with all-ones or null; the parsing constructor does not, so there a
        /// missing element leaves 0 and null instead.
        /// </summary>
        public JCRMI()
        {
            version = 0xFFFF;
            invoke_ins = 0xFF;
            remote_ref_id = 0xFFFF;
            hash_modifier = null;
            package_name = null;
            class_name = null;
        }

        public JCRMI(byte[] fciBytes)
        {
            // fciBytes must start with the outer element, because only that first element is
            // parsed.
            TLV tlv0 = new TLV(fciBytes);

            if (tlv0.compareTagWith(fci_tag)) {
                if (tlv0.hasInnerTLVs()) {
                    TLV tlv1 = null;

                    // Each search takes the first child with the wanted tag and ignores any later
                    // ones.
                    for (int i = 0; i < tlv0.getNumberOfInnerTLVs(); i++) {
                        if (tlv0.getInnerTLVs()[i].compareTagWith(application_data_tag)) {
                            tlv1 = tlv0.getInnerTLVs()[i];
                            break;
                        }
                    }

                    if (tlv1 != null) {
                        if (tlv1.hasInnerTLVs()) {
                            TLV tlv2 = null;

                            for (int i = 0; i < tlv1.getNumberOfInnerTLVs(); i++) {
                                if (tlv1.getInnerTLVs()[i].compareTagWith(jc_rmi_data_tag)) {
                                    tlv2 = tlv1.getInnerTLVs()[i];
                                    break;
                                }
                            }

                            if (tlv2 != null) {
                                // data is the 0x5E value: bytes 0 and 1 form the version, which is
                                // set through the property so the halves follow, byte 2 is the
                                // invoke instruction, and data2 is everything from byte 3 on.
                                byte[] data = tlv2.getValue();

                                // version, invokeINS
                                version = (ushort)((data[0] << 8) | data[1]);
                                invoke_ins = data[2];

                                // Positions in data2 shift with each string. The hash modifier
                                // length h sits at 3 and its bytes at 4, the package length p at 4
                                // + h and the package at 5 + h, the class length at 5 + h + p and
                                // the class at 6 + h + p. With h = 0, p = 3 and a two-byte class
                                // name, the lengths sit at 3, 4 and 8, the package at 5 to 7 and
                                // the class at 9 to 10.
                                byte[] data2 = tlv2.getPartOfValue(3, data.Length - 3);

                                // remoteRefId
                                if (data2[0] == normal_tag) {
                                    // This is reached only when the byte after the invoke
                                    // instruction is 0x81; otherwise the reference id and all
                                    // three strings keep their defaults.
                                    remote_ref_id = (ushort)((data2[1] << 8) | data2[2]);

                                    // hashModifier
                                    hash_modifier_length = data2[3];

                                    // A zero length leaves the string null rather than empty; the
                                    // package and class names follow the same rule.
                                    if (hash_modifier_length != 0) {
                                        byte[] hashBytes = new byte[hash_modifier_length];
                                        Array.Copy(data2, 4, hashBytes, 0, hash_modifier_length);

                                        try {
                                            hash_modifier = Encoding.UTF8.GetString(hashBytes);
                                        } catch (Exception e) {
                                            Console.Out.WriteLine("Exception: " + e.Message);
                                            Console.Out.WriteLine("StackTrace: " + e.StackTrace);
                                            hash_modifier = null;
                                        }
                                    }
                                    else {
                                        hash_modifier = null;
                                    }

                                    // packageName
                                    pkg_name_length = data2[4 + hash_modifier_length];

                                    if (pkg_name_length != 0) {
                                        byte[] pkgnameBytes = new byte[pkg_name_length];
                                        Array.Copy(data2, 4 + hash_modifier_length + 1, pkgnameBytes, 0, pkg_name_length);

                                        try {
                                            package_name = Encoding.UTF8.GetString(pkgnameBytes);
                                        } catch (Exception e) {
                                            Console.Out.WriteLine("Exception: " + e.Message);
                                            Console.Out.WriteLine("StackTrace: " + e.StackTrace);
                                            package_name = null;
                                        }
                                    }
                                    else {
                                        package_name = null;
                                    }

                                    // className
                                    class_name_length = data2[5 + hash_modifier_length + pkg_name_length];

                                    if (class_name_length != 0) {
                                        byte[] classnameBytes = new byte[class_name_length];
                                        Array.Copy(data2, 5 + hash_modifier_length + pkg_name_length + 1, classnameBytes, 0, class_name_length);

                                        try {
                                            class_name = Encoding.UTF8.GetString(classnameBytes);
                                        } catch (Exception e) {
                                            Console.Out.WriteLine("Exception: " + e.Message);
                                            Console.Out.WriteLine("StackTrace: " + e.StackTrace);
                                            class_name = null;
                                        }
                                    }
                                    else {
                                        class_name = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Prints the numbers in uppercase hex without padding, so a version of 0x0202 appears as
        /// 202 and an invoke instruction of 0x0A as A; null strings are left out.
        /// </summary>
        public void printJCRMIData()
        {
            Console.Out.WriteLine("version = " + string.Format("{0:X}", version));
            Console.Out.WriteLine("invoke_ins = " + string.Format("{0:X}", invoke_ins));
            Console.Out.WriteLine("remote_ref_id = " + string.Format("{0:X}", remote_ref_id));
            if (hash_modifier != null) Console.Out.WriteLine("hash_modifier = " + hash_modifier);
            if (package_name != null) Console.Out.WriteLine("package_name = " + package_name);
            if (class_name != null) Console.Out.WriteLine("class_name = " + class_name);
        }
    }




}
