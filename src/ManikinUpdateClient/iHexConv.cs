/*
 * Reads an Intel HEX file into a line array at construction and turns its records into byte rows
 * for programming. The constructor checks every line for a leading ':' and a valid checksum and
 * sets err on any failure. makePIC24Hrows walks the lines sixteen at a time through makePIC24Hrow,
 * halving addresses, skipping lines between BootProgStartAddr and UserProgStartAddr, padding with
 * 0xFF, and storing a CRC for getCRC. makeSTM32rows instead groups contiguous data records into
 * rows of at most dataLen bytes, each led by a 4-byte big-endian address. Both methods share addH
 * and err, and makePIC24Hrows also advances currLineNo, so call order on one instance matters.
 */
using System;
using System.Collections;
using System.IO;

namespace ManikinUpdateClient
{
    public class iHexConv
    {

        const uint PageHexLines = 128;
        /// <summary>
        /// Serves both as the number of hex lines per row and as the number of data bytes taken
        /// from each line, so a row holds 16 x 16 = 256 data bytes.
        /// </summary>
        const uint RowHexLines = 16;
        const uint noDataHexline = 16;
        /// <summary>
        /// Used only by makePIC24Hrows, as the address threshold that decides where a row is placed
        /// in the output order.
        /// </summary>
        const uint PageSize = 256 * 8 + 4;
        /// <summary>
        /// Four header bytes plus 256 data bytes, 260 in all.
        /// </summary>
        const uint RowSize = 256 + 4;
        const uint UserProgStartAddr = 0x4000;
        const uint BootProgStartAddr = 0x0800;
        const uint UserProgEndAddrRow = 0x2AEFA;
        const uint UserProgEndAddrPage = 0x2A7FA;

        const uint RECTYPE_DATA = 0;        //! Record contains data
        const uint RECTYPE_EOF = 1;     //! End of File record
        const uint RECTYPE_EXTSEGMADDR = 2;     //! Extended Segment Address
        const uint RECTYPE_STARTSEGMADDR = 3;   //! Start Segment Address
        const uint RECTYPE_EXTLINADDR = 4;      //! Extended Linear Address
        const uint RECTYPE_EXTSTARTLINADDR = 5; //! Start Linear Address

        /// <summary>
        /// Index of the line where the next makePIC24Hrow call starts reading.
        /// </summary>
        uint currLineNo;
        /// <summary>
        /// Number of lines read by hexFile; stays 0 when reading fails.
        /// </summary>
        uint totLines;
        /// <summary>
        /// Upper address from the last extended linear address record, already shifted left by 16.
        /// It is not reset between conversions.
        /// </summary>
        uint addH;
        bool err;
        /// <summary>
        /// Fixed capacity of 20000 lines. A longer file makes hexFile's indexing throw, which it
        /// reports as false; slots past the last line stay null.
        /// </summary>
        string[] fileData;
        ushort Crc;

        /// <summary>
        /// Never throws for a bad or missing file; a failure only sets err, after which
        /// makePIC24Hrows returns an empty list.
        /// </summary>
        public iHexConv(string fullPath)
        {
            initVars();

            if (!hexFile(fullPath))
            {
                err = true;
            }
        }
        private void initVars()
        {
            currLineNo = 0;
            totLines = 0;
            fileData = new string[20000];
            err = false;
            Crc = 0;
        }
        /// <summary>
        /// An empty line throws from Substring, and hexFile's catch turns that into false.
        /// </summary>
        private bool IsHexLine(string hexLine)
        {
            if (hexLine.Substring(0, 1) != ":")
                return false;
            if (!checkChkSum(hexLine))
                return false;
            return true;
        }
        /// <summary>
        /// Adds the length, the two address bytes, the type and the data bytes (length + 4 hex
        /// pairs read from index 1), takes (0x100 - sum) &amp; 255 and compares it with the next
        /// byte. Example: ":0100000001FE" sums 01+00+00+00+01 = 2, and 0x100 - 2 = 0xFE matches FE.
        /// </summary>
        private bool checkChkSum(string hexLine)
        {
            int sum = 0;
            int words;
            UInt16 temp;

            words = getLenFromHexLine(hexLine) + 4; //!< nrOfDatabytes+address+type
            temp = 1;
            for (int i = 0; i < words; i++)
            {
                sum += Convert.ToByte(hexLine.Substring(temp, 2), 16);
                temp += 2;
            }

            sum = 0x100 - sum & 255;

            sum -= Convert.ToByte(hexLine.Substring(temp, 2), 16);
            if (sum != 0)
                return false;
            return true;
        }

        /// <summary>
        /// makePIC24Hrow
        /// </summary>
        /// <returns>
        ///  byte array of 260 bytes:
        /// [0]=0
        /// [1]=upper byte of the program memory address
        /// [2]=high byte of the program memory address
        /// [3]=low byte of the program memory address
        /// 16 hex lines of 16 bytes each (=256); lines without data or
        /// outside user memory are filled with 0xFF.
        /// </returns>
        private byte[] makePIC24Hrow()
        {
            byte[] rowBuf = new byte[RowSize];

            uint Address = 0;
            uint i, j;
            byte[] dataHexLine = new byte[RowHexLines];
            // An extended linear address record sets addH, and the following line's offset
            // completes the start address, so both lines are consumed. Any line whose full address
            // lies from BootProgStartAddr up to but excluding UserProgStartAddr is stepped over,
            // and the test repeats on the next line.
            i = currLineNo;
            // fetch the start address in this row
            do
            {
                if (RECTYPE_EXTLINADDR == getRecTypeFromHexLine(fileData[i]))
                {
                    Address = Convert.ToUInt32(getAddrHFromHexLine(fileData[i]) << 16);
                    addH = Address; //! Store for current use in PIC24H model
                    //! get address LO
                    i++;
                    Address += getAddrFromHexLine(fileData[i]);
                }
                else
                {
                    Address = getAddrFromHexLine(fileData[i]) + addH;
                }
                // ignore boot sector when reading file

                if ((Address >= BootProgStartAddr) && (Address < UserProgStartAddr))
                    i++;
            } while ((Address >= BootProgStartAddr) && (Address < UserProgStartAddr));

            // Hex-file addresses count two per program word, so halving gives the device address.
            // For example, 0x4000 becomes 0x2000, and the header bytes are 00 00 20 00.
            Address /= 2; //! make phys program memory address
            rowBuf[0] = 0;
            rowBuf[1] = (Convert.ToByte((Address & 0xff0000) >> 16));
            rowBuf[2] = Convert.ToByte((Address & 0xff00) >> 8);
            rowBuf[3] = (Convert.ToByte(Address & 0xff));
            j = 4;
            // Takes exactly 16 lines from i, 16 bytes each. A data record gives its first 16
            // bytes, with zeros past the end of a shorter record; any other record, or a null slot
            // past the end, gives 0xFF.
            for (uint line = i; line < (i + RowHexLines); line++)
            {
                // An extended address inside the 16-line window sets err and stops filling,
                // leaving the rest of the row zero; makePIC24Hrows then drops every row.
                if (null != fileData[line] && RECTYPE_EXTLINADDR == getRecTypeFromHexLine(fileData[line]))
                {
                    err = true;
                    break;
                }

                else
                {
                    if (null != fileData[line] &&
                        getRecTypeFromHexLine(fileData[line]) == RECTYPE_DATA)
                    {
                        dataHexLine = getDataFromHexLine(fileData[line]);
                        //! uint Address  reuse for now pick up hexfile pt to line address
                        Address = addH;
                        Address += getAddrFromHexLine(fileData[line]);


                        // if outside user memory, fill with 0xff
                        if (Address > UserProgEndAddrRow)
                        {
                            for (uint byteIndex = 0; byteIndex < RowHexLines; byteIndex++)
                            {
                                rowBuf[j] = 0xff;
                                j++;
                            }
                        }
                        else
                        {
                            for (uint byteIndex = 0; byteIndex < RowHexLines; byteIndex++)
                            {
                                rowBuf[j] = dataHexLine[byteIndex];
                                j++;
                            }
                        }
                    }
                    else
                    {
                        for (uint byteIndex = 0; byteIndex < RowHexLines; byteIndex++)
                        {
                            rowBuf[j] = 0xff;
                            j++;
                        }
                    }
                }	// end else
            }	// end for
            // The next row starts 16 lines after this row's first data line.
            currLineNo = Convert.ToUInt16(RowHexLines + i);
            return rowBuf;

        }	// end makePIC24Hrow

        /// <summary>
        /// Builds rows until currLineNo reaches totLines - 1 or err is set. Rows whose header
        /// address is at least PageSize keep their order at the front, and the others are appended
        /// after them. Example: rows at 0x400 and then 0x2000 come out as 0x2000 and then 0x400.
        /// </summary>
        public ArrayList makePIC24Hrows()
        {
            ArrayList rows = new ArrayList();
            byte[] pageBuf = new byte[RowSize];
            int pageItemNo = 0;
            while ((currLineNo < totLines - 1) && (!err))
            {
                pageBuf = makePIC24Hrow();
                if ((Convert.ToUInt32(pageBuf[0]) << 24 |
                        Convert.ToUInt32(pageBuf[1]) << 16 |
                        Convert.ToUInt32(pageBuf[2]) << 8 |
                        Convert.ToUInt32(pageBuf[3])) >= PageSize)
                {
                    rows.Insert(pageItemNo++, pageBuf);
                }
                else
                {
                    rows.Add(pageBuf);
                }
            }
            // When an error occurred, all rows are dropped, so the CRC below covers no bytes and
            // equals 0xFFFF.
            if (err)
            {
                rows.Clear();
            }
            // write out crc
            CalculateCRC crc = new CalculateCRC();

            ArrayList dataList = new ArrayList();
            foreach (byte[] val in rows)
            {
                for (pageItemNo = 0; pageItemNo < RowSize; pageItemNo++)
                    dataList.Add(val[pageItemNo]);
            }
            byte[] data = new byte[dataList.Count];
            dataList.CopyTo(data);

            Crc = crc.CalcCRC(data);

            return rows;
        } //! end makePIC24Hrows

        /// <summary>
        /// Data starts at index 9, after the ':', length, address and type fields. The array has at
        /// least 16 entries, so a shorter record leaves zeros at the end.
        /// </summary>
        private byte[] getDataFromHexLine(string hexLine)
        {
            int i;
            string val;
            byte[] dataArray = new Byte[RowHexLines];
            uint NoDataBytes = getLenFromHexLine(hexLine);
            if (NoDataBytes > dataArray.Length)
                dataArray = new Byte[NoDataBytes];
            i = 9;
            for (uint j = 0; j < NoDataBytes; j++)
            {
                val = hexLine.Substring(i, 2);
                dataArray[j] = Convert.ToByte(val, 16);
                i = i + 2;
            }
            return dataArray;
        }// end getDataFromHexLine


        /// <summary>
        /// Stops at the first invalid line and returns false, leaving totLines unchanged. The null
        /// that ReadLine returns at end of file is stored too, in the slot after the last line.
        /// </summary>
        public bool hexFile(string fullPath)
        {
            uint curPt = 0;

            try
            {
                using (StreamReader sr = File.OpenText(fullPath))
                {
                    while ((fileData[curPt] = sr.ReadLine()) != null)
                    {

                        if (!IsHexLine(fileData[curPt]))
                        {
                            return false;
                        }
                        curPt++;
                    }
                    totLines = curPt;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Intel HEX field positions: length at index 1, a 4-digit address at 3, type at 7 and data
        /// from 9.
        /// </summary>
        private byte getRecTypeFromHexLine(string hexLine)
        {
            return Convert.ToByte(hexLine.Substring(7, 2), 16);
        }

        private byte getLenFromHexLine(string hexLine)
        {
            return Convert.ToByte(hexLine.Substring(1, 2), 16);
        }

        private ushort getAddrFromHexLine(string hexLine)
        {
            return Convert.ToUInt16(hexLine.Substring(3, 4), 16);
        }

        /// <summary>
        /// Reads the upper address from the data field of a type 4 record; any other type sets err
        /// and yields 0.
        /// </summary>
        private ushort getAddrHFromHexLine(string hexLine)
        {
            if (getRecTypeFromHexLine(hexLine) != RECTYPE_EXTLINADDR)     // Extended address record
            {
                err = true;
                return 0;
            }
            return Convert.ToUInt16(hexLine.Substring(9, 4), 16);
        }

        /// <summary>
        /// Set by makePIC24Hrows only; it is 0 before that method runs.
        /// </summary>
        public ushort getCRC()
        {
            return Crc;
        }

        /// <summary>
        /// A row ends when it is full, when the next data record would overflow it or is not
        /// contiguous with it, or at an extended address record; rows cut short are trimmed to
        /// their used length. With removeFFs, rows whose data is all 0xFF are dropped. Example:
        /// dataLen 32 and three contiguous 16-byte records from 0x08000000 give a full 36-byte row,
        /// then a 20-byte row starting at 0x08000020.
        /// </summary>
        public ArrayList makeSTM32rows(ushort dataLen, bool removeFFs = false)
        {

            byte[] dataRow = new byte[dataLen + 4];

            uint Address = 0;
            ushort index = 0;
            bool needConfig = true;
            uint currLine = 0;

            ArrayList dataRows = new ArrayList();
            uint currType = 255;
            byte Dlen;
            byte[] lineData = new byte[2 * 256];
            bool done = false;

            dataRow.Initialize();

            while (true)
            {
                if (needConfig == true)
                {
                    // An extended address record here also consumes the next line, whose offset
                    // completes the start address. An EOF record returns at once, and at this
                    // point the pending row is still empty.
                    currType = getRecTypeFromHexLine(fileData[currLine]);
                    switch (currType)
                    {
                        case RECTYPE_DATA:
                            Address = getAddrFromHexLine(fileData[currLine]) + addH;
                            break;

                        case RECTYPE_EOF:
                            return dataRows;

                        case RECTYPE_EXTLINADDR:
                            Address = Convert.ToUInt32(getAddrHFromHexLine(fileData[currLine]) << 16);
                            addH = Address; //! Store for current use in PIC24H model
                            currLine++;
                            Address += getAddrFromHexLine(fileData[currLine]);
                            break;
                        default:
                            // Any type not handled here, such as 2 or 3, clears the result, sets
                            // err and ends the conversion.
                            dataRows.Clear();
                            err = true;
                            return dataRows;

                        case RECTYPE_EXTSTARTLINADDR:
                            break;
                    }
                    index = 0;
                    dataRow[index++] = Convert.ToByte((Address & 0xff000000) >> 24);
                    dataRow[index++] = Convert.ToByte((Address & 0xff0000) >> 16);
                    dataRow[index++] = Convert.ToByte((Address & 0xff00) >> 8);
                    dataRow[index++] = Convert.ToByte(Address & 0xff);
                    needConfig = false;
                }
                currType = getRecTypeFromHexLine(fileData[currLine]);
                switch (currType)
                {
                    case RECTYPE_DATA:
                        Dlen = getLenFromHexLine(fileData[currLine]);
                        // The next free address is Address + index - 4; for example, a row
                        // starting at 0x100 that holds 16 bytes expects 0x110. On a mismatch or an
                        // overflow the row is closed and currLine steps back, so the increment
                        // below revisits the same record to start a new row.
                        if (index + Dlen > dataRow.Length || getAddrFromHexLine(fileData[currLine]) + addH != Address + index - 4)
                        {
                            Array.Resize(ref dataRow, index);
                            dataRows.Add(dataRow);
                            dataRow = new byte[dataLen + 4];
                            dataRow.Initialize();
                            needConfig = true;
                            if (currLine > 0)
                            {
                                currLine = currLine - 1;
                            }
                            break;
                        }
                        lineData = getDataFromHexLine(fileData[currLine]);
                        ushort rw;
                        for (rw = 0; rw < Dlen; rw++)
                        {
                            dataRow[index++] = lineData[rw];
                        }
                        // A row filled exactly to dataLen + 4 bytes is kept without resizing.
                        if (index >= dataRow.Length)
                        {
                            dataRows.Add(dataRow);
                            dataRow = new byte[dataLen + 4];
                            dataRow.Initialize();
                            needConfig = true;
                        }
                        break;
                    case RECTYPE_EOF:
                        done = true;
                        break;
                    case RECTYPE_EXTLINADDR:
                        // Closes the current row if it holds data and updates addH, so the next
                        // line starts a new row at the new base.
                        if (index > 4)
                        {
                            Array.Resize(ref dataRow, index);
                            dataRows.Add(dataRow);
                        }
                        dataRow = new byte[dataLen + 4];
                        dataRow.Initialize();
                        needConfig = true;
                        addH = Convert.ToUInt32(getAddrHFromHexLine(fileData[currLine]) << 16);
                        break;
                    default:
                        dataRows.Clear();
                        err = true;
                        return dataRows;

                    case RECTYPE_EXTSTARTLINADDR:
                        break;
                }

                currLine++;
                // Reaching the last line read without an EOF record also ends the loop.
                if (currLine >= totLines)
                {
                    done = true;
                }
                if (done)
                    break;

            }
            // The unfinished last row is kept, trimmed, only if it holds data beyond its 4-byte
            // header.
            if (index > 4)
            {
                Array.Resize(ref dataRow, index);
                dataRows.Add(dataRow);
            }

            if (removeFFs)
            {
                for (int l = 0; l < dataRows.Count; l++)
                {
                    byte[] array = (dataRows[l] as byte[]);
                    bool found = true;
                    // Checks data bytes from index 4 while they are all 0xFF, so a header-only row
                    // also counts as all 0xFF. After RemoveAt, l steps back so that the row moved
                    // into slot l is checked next.
                    for (int i = 4; i < array.Length & found; found &= (array[i] == 0xFF), i++) ;
                    if (found)
                    {
                        dataRows.RemoveAt(l);
                        l--;
                    }

                }
            }
            return dataRows;
        } // end makeSTM32rows


    }//! end iHexConv
}
