/*
 * Parses a byte buffer that holds one tag-length-value element with a one-byte tag. It keeps the
 * tag, the length and a private copy of the value. When the tag's constructed bit is set, it also
 * keeps an array of child elements parsed from that value. Parsing recurses: decode reads one
 * header and copies the value, then hands it to decodeMany. decodeMany counts the children with
 * howManyInnerTLVs and decodes each one at the offset right after its predecessor's value. Lengths
 * may be short-form or use the 0x81 or 0x82 prefixes, and getWholeTLV rebuilds the encoded bytes
 * from the stored parts.
 */
using System;


namespace DorvoVel
{
    class TLV
    {
        /// <summary>
        /// Leaves an empty element; decodeMany creates children this way before decoding each at
        /// its own offset.
        /// </summary>
        public TLV()
        {
            tag_ = 0;
            length_ = 0;
            value_ = null;
            valueIndex_ = 0;
            numberOfInnerTLVs_ = 0;
            innerTLVs_ = null;
        }

        /// <summary>
        /// Parses only the first element, starting at offset zero; any bytes after its value are
        /// ignored.
        /// </summary>
        public TLV(byte[] buf)
        {
            decode(buf);
        }

        /// <summary>
        /// Builds an element from parts without parsing, so no children are set up whatever the
        /// tag; a zero length leaves the value empty.
        /// </summary>
        public TLV(byte tag, short length, byte[] value)
        {
            tag_ = tag; // tag
            length_ = length; // length

            if (length_ > 0) {
                value_ = new byte[length_ + 1];
                Array.Copy(value, 0, value_, 0, length_);
            }
            else
                value_ = new byte[0];
        }


        /// <summary>
        /// Counts sibling elements in the first totalLength bytes by adding, per element, one tag
        /// byte, the length-field size and the value length. For 84 07 followed by 7 bytes, then A5
        /// 10 followed by 16 bytes, the sum goes to 9 and then 27, so a totalLength of 27 gives 2.
        /// </summary>
        private int howManyInnerTLVs(byte[] buf, short totalLength)
        {
            int cnt = 0;
            int ptr = 0; // points to next tag field
            int byteCount = 0;
            byte tmpTag;
            int tmpLength;
            int tmpLengthFieldLength = 1;

            while (byteCount < totalLength) {
                tmpTag = buf[ptr++];
                tmpLength = (buf[ptr++] & 0xff);
                if (tmpLength == 129 && (buf[ptr] & 0xff) >= 128) {
                    tmpLength = (buf[ptr++] & 0xff);
                    tmpLengthFieldLength = 2;
                }
                else if (tmpLength == 130) {
                    tmpLength = ((((buf[ptr] & 0xff)) << 8)) | ((buf[ptr + 1] & 0xff));
                    ptr += 2;
                    tmpLengthFieldLength = 3;
                }
                else if (tmpLength > 128) {
                    Console.Out.WriteLine("CMD_DATA_NOT_UNDERSTOOD");
                    tmpLength = 0;
                    // An unreadable length form ends the count with 0, which leaves decodeMany
                    // with an empty child array.
                    return 0;
                }
                else {
                    tmpLengthFieldLength = 1;
                }

                byteCount = byteCount + 1
                    + tmpLengthFieldLength + tmpLength;
                cnt++;
                ptr += tmpLength;

                tmpTag = 0;
                tmpLength = 0;
                tmpLengthFieldLength = 1;
            }

            return cnt;
        }

        private void decode(byte[] buf)
        {
            decode(buf, 0);
        }

        /// <summary>
        /// Reads the header at startIndex, copies the value and, for a constructed tag, decodes the
        /// children from that copy. For 6F 82 01 2C the length is 300 and the value starts at
        /// startIndex + 4.
        /// </summary>
        private void decode(byte[] buf, int startIndex)
        {
            int ptr = startIndex; // to track the position of pointer
            tag_ = buf[ptr++];
            length_ = (short)(buf[ptr++] & 0xff);
            // 0x81 is taken as a prefix only when the next byte is 128 or more; otherwise the length
            // stays 129 and the branch below sets it to 0.
            if (length_ == 129 && (buf[ptr] & 0xff) >= 128) {
                length_ = (short)(buf[ptr++] & 0xff);
            }
            else if (length_ == 130) {
                length_ = (short)(((((buf[ptr] & 0xff)) << 8))
                    | ((buf[ptr + 1] & 0xff)));
                ptr = ptr + 2;
            }
            else if (length_ > 128) {
                Console.Out.WriteLine("CMD_DATA_NOT_UNDERSTOOD");
                length_ = 0;
            }

            // This index is relative to buf, which for a child is the parent's value copy;
            // decodeMany adds the length to it to find the next sibling's tag.
            valueIndex_ = ptr;
            value_ = new byte[length_];

            Array.Copy(buf, ptr, value_, 0, length_);

            if (isBERTLVencoded())
                innerTLVs_ = decodeMany(value_, length_, numberOfInnerTLVs_);
            else {
                numberOfInnerTLVs_ = 0;
                innerTLVs_ = null;
            }

            
        }


        /// <summary>
        /// The numberOfTLVs argument is replaced by a fresh count, which is also stored in
        /// numberOfInnerTLVs_ so that getNumberOfInnerTLVs matches the array length. After each
        /// child, ptr moves to that child's value start plus its length, which is where the next
        /// tag sits.
        /// </summary>
        private TLV[] decodeMany(byte[] buf, short len, int numberOfTLVs)
        {
            int pos = 0;
            int ptr = 0; // to track the position of pointer when decoding TLVs

            numberOfTLVs = howManyInnerTLVs(buf, len);
            numberOfInnerTLVs_ = numberOfTLVs;
            TLV[] TLVs = new TLV[numberOfTLVs];

            // parse the TLVs
            for (pos = 0; pos < numberOfTLVs; pos++) {
                TLVs[pos] = new TLV();
                TLVs[pos].decode(buf, ptr);

                ptr = TLVs[pos].getValueIndex() + TLVs[pos].getLength();
            }

            return TLVs;
        }

        /// <summary>
        /// Bit 0x20 is the BER constructed flag: 0x6F and 0x6E have it, 0x5E does not.
        /// </summary>
        private bool isBERTLVencoded()
        {
            return (tag_ & 0x20) != 0;
        }

        /// <summary>
        /// This is also true when an unreadable child length produced an empty array, so check the
        /// count as well.
        /// </summary>
        public bool hasInnerTLVs()
        {
            return (innerTLVs_ != null);
        }

        public TLV[] getInnerTLVs()
        {
            return innerTLVs_;
        }

        public Int32 getNumberOfInnerTLVs()
        {
            return numberOfInnerTLVs_;
        }

        public byte getTag()
        {
            return tag_;
        }

        public short getLength()
        {
            return length_;
        }

        public byte[] getValue()
        {
            byte[] valueCopy = new byte[length_];
            Array.Copy(value_, 0, valueCopy, 0, length_);
            return valueCopy;
        }

        private Int32 getValueIndex()
        {
            return valueIndex_;
        }

        public bool compareTagWith(byte tag)
        {
            return (tag_ == tag);
        }

        public byte getValueAt(Int32 pos)
        {
            return value_[pos];
        }

        /// <summary>
        /// Returns null instead of throwing when the range runs past length_: for a 10-byte value,
        /// (3, 7) works and (4, 7) gives null.
        /// </summary>
        public byte[] getPartOfValue(Int32 pos, Int32 len)
        {
            if (pos + len > length_)
                return null;

            byte[] t = new byte[len];
            Array.Copy(value_, pos, t, 0, len);

            return t;
        }

        /// <summary>
        /// Re-encodes the header in the shortest form that decode reads, then appends the value,
        /// which already holds any children's bytes. A length of 100 gives 64 (102 bytes in total),
        /// 200 gives 81 C8 (203 bytes) and 300 gives 82 01 2C (304 bytes).
        /// </summary>
        public byte[] getWholeTLV()
        {
            // tag 
            byte f_tag = this.tag_;
            // length
            short f_length = this.length_;
            byte[] f_data = null;

            // tag + length + data
            if (f_length < 128) {
                Int32 f_total_length = 2 + f_length;
                byte f_l1 = (byte)(f_length & 0xFF);
                f_data = new byte[f_total_length];
                f_data[0] = f_tag;
                f_data[1] = f_l1;
                Array.Copy(value_, 0, f_data, 2, length_);
            }
            else if (f_length < 256) {
                Int32 f_total_length = 3 + f_length;
                short f_l0 = 0x81;
                byte f_l1 = (byte)(f_length & 0xFF);
                f_data = new byte[f_total_length];
                f_data[0] = f_tag;
                f_data[1] = (byte)(f_l0 & 0xFF);
                f_data[2] = f_l1;
                Array.Copy(value_, 0, f_data, 3, length_);
            }
            else {
                Int32 f_total_length = 4 + f_length;
                short f_l0 = 0x82;
                byte f_l1 = (byte)((f_length & 0xFF00) >> 8);
                byte f_l2 = (byte)(f_length & 0xFF);
                f_data = new byte[f_total_length];
                f_data[0] = f_tag;
                f_data[1] = (byte)(f_l0 & 0xFF);
                f_data[2] = f_l1;
                f_data[3] = f_l2;
                Array.Copy(value_, 0, f_data, 4, length_);
            }

            // return
            return f_data;
        }

        /// <summary>
        /// Writes the tag, length, value bytes and child count to the console line by line, then
        /// calls itself on every child, so nested elements print depth-first with each parent
        /// before its children.
        /// </summary>
        public void analyzeTLV() {
            indent++;

            Int32 tab = 0;
            Int32 i = 0;

            for (tab = 0;tab < indent;tab++) 
                Console.Out.Write("\t");
            Console.Out.WriteLine("TLV tag is " + getTag() + "\n");

            for (tab = 0; tab < indent; tab++)
                Console.Out.Write("\t");
            Console.Out.WriteLine("TLV length is " + getLength()+"\n");


            byte[] value = getValue();

            for (tab = 0; tab < indent; tab++)
                Console.Out.Write("\t");
            Console.Out.WriteLine("TLV value = { ");

            for (i = 0; i < getLength() - 1; i++)
                Console.Out.WriteLine(value[i] & 0xFF);
            Console.Out.WriteLine((getLength() > 0 ? value[getLength() - 1].ToString() : "") + "}\n\n");

            for (tab = 0; tab < indent; tab++)
                Console.Out.Write("\t");
            string str_has_inner_TLVs = (hasInnerTLVs()) ? "true" : "false";
            Console.Out.WriteLine("has Inner TLVs? \n\n" + str_has_inner_TLVs);


            Int32 numberOfInnerTLVs = getNumberOfInnerTLVs();

            for (tab = 0; tab < indent; tab++)
                Console.Out.Write("\t");
            Console.Out.WriteLine("numberOfInnerTLVs = " + numberOfInnerTLVs + "\n\n");

            TLV[] innerTLVs = getInnerTLVs();

            // numberOfInnerTLVs equals the array length because decodeMany sets both together; for a
            // primitive element it is 0, so the null array is never indexed.
            for (i = 0; i < numberOfInnerTLVs; i++) {
                for (tab = 0; tab < indent; tab++)
                    Console.Out.Write("\t");
                Console.Out.WriteLine("Analysis of InnerTLVs[" + i + "]:\n");
                
                innerTLVs[i].analyzeTLV();
            }

            indent--;

        }
        
        /// <summary>
        /// Nesting depth of the analyzeTLV call in progress: each call adds one tab more than its
        /// parent.
        /// </summary>
        private static Int32 indent = 0;
        private byte tag_;
        private short length_;
        private byte[] value_;
        /// <summary>
        /// Offset of the value within the buffer given to decode.
        /// </summary>
        private int valueIndex_;
        private TLV[] innerTLVs_; // used while a TLV is decoded.
        private int numberOfInnerTLVs_; // corresponding to innerTLVs_
    }
}
