using System;

namespace DLE {
    public class DLE {

        private const byte _DLE_const = 0x10;
        private const byte _STX_const = 0x02;
        private const byte _ETX_conxt = 0x03;

        public byte _DLE_ { get { return _DLE_const; } }
        public byte _STX_ { get { return _STX_const; } }
        public byte _ETX_ { get { return _ETX_conxt; } }

        public DLE() {
        }

        /// <summary>
        /// Drops leading bytes until the list begins with DLE STX, changing the caller's list. It
        /// returns false with one byte or none left. A last single byte is kept, as it may be the
        /// DLE of the next start.
        /// </summary>
        public bool FindStart(ref System.Collections.Generic.List<byte> rxData) {
            bool isStart = false;

            while (rxData.Count > 1 && !isStart)
            {
                if (rxData[0] == _DLE_ &&
                    rxData[1] == _STX_) {
                    isStart = true;
                } else {
                    rxData.RemoveAt(0);
                }
            }
            
            return isStart;
        }

        /// <summary>
        /// Reports whether a DLE ETX with at least one byte after it (the checksum) is in the
        /// buffer. A DLE is a command only when the run of DLEs ending at it has odd length. In an
        /// even run it is the second half of a stuffed data byte. The list is only read.
        /// </summary>
        public bool HaveEnd(ref System.Collections.Generic.List<byte> rxData) {
            bool haveend = false;
            for (int i = 0; i < rxData.Count; i++) {
                try {
                    if (i > 0 &&
                        rxData[i] == _DLE_ &&
                        rxData[i + 1] == _ETX_ &&
                        rxData.Count > i + 2) {
                        //look that DLE is not data but command
                        for (int j = i; j > 1; j = j - 2) {
                            // Walk back two bytes at a time. A non-DLE before it means the run is
                            // odd and the end is real. DLE then non-DLE means an even run, so the
                            // outer scan goes on. Example: 10 10 03 is data, while 10 10 10 03
                            // ends the frame.
                            if (rxData[j - 1] != _DLE_) {
                                haveend = true;
                                break;
                            } else {
                                if (rxData[j - 2] != _DLE_) {
                                    break;
                                }
                            }
                        }
                    }
                } catch (ArgumentOutOfRangeException) {
                    // Reading rxData[i + 1] throws when the buffer ends in a DLE. That stops the
                    // scan, and an end found earlier still counts.
                    break;
                }
            }
            return haveend;
        }

        /// <summary>
        /// Drops leading bytes until the list begins with DLE ETX; false with fewer than two bytes
        /// left.
        /// </summary>
        public bool FindEnd(ref System.Collections.Generic.List<byte> rxData) {
            bool isEnd = false;

            while (rxData.Count > 1 && !isEnd)
            {
                if (rxData[0] == _DLE_ &&
                    rxData[1] == _ETX_) {
                    isEnd = true;
                } else {
                    rxData.RemoveAt(0);
                }
            }
            return isEnd;
        }
      
        /// <summary>
        /// Decodes from counter until DLE ETX. DLE DLE yields one 0x10, and DLE before any other
        /// byte is an error. On success counter points past the ETX, at the checksum. Bytes are
        /// appended to data and stay there even when false is returned; false also covers running
        /// out of bytes.
        /// </summary>
        public bool FetchData(System.Collections.Generic.List<byte> rxData, ref int counter,
                        ref System.Collections.Generic.List<byte> data) {

            bool recievedEnd = false;
            bool commErr = false;
            bool dleSeen = false;

            while (counter < rxData.Count && !commErr && !recievedEnd)
            {
                if (dleSeen) {
                    //dleSeen true so will check that this is _ETX_ or _DLE_ 
                    if (rxData[counter] == _ETX_) {
                        recievedEnd = true;
                    } else if (rxData[counter] == _DLE_) {
                        //current is _DLE_ as data so also store it in our list
                        data.Add(rxData[counter]);
                        dleSeen = false; //done with special case _DLE_
                    } else {
                        commErr = true; //this is protocol error: DLE code is either _DLE_or _ETX_
                    }
                    counter++;
                } else {
                    if (rxData[counter] == _DLE_) {
                        dleSeen = true; //next to fetch data migth be _ETX_
                    } else {
                        //this is regular data so just put to the array/list
                        data.Add(rxData[counter]);
                    }
                    counter++;
                }
            }

            return recievedEnd;
        }

        /// <summary>
        /// Compares the byte at counter, just after DLE ETX, with the XOR of every byte before it,
        /// opening DLE included. Two sums are accepted. checksum1 covers the bytes as sent, so a
        /// stuffed pair 10 10 adds nothing. checksum2 counts that pair once, adding 0x10. The
        /// result is false when no byte follows the frame yet.
        /// </summary>
        public bool CheckChecksum(System.Collections.Generic.List<byte> rxData,
            ref int counter) {
            bool correct = false;

            Byte checksum1 = 0, checksum2 = 0;
            for (int i = 0; i < counter; i++) {
                if (rxData[i] == _DLE_ && rxData[i + 1] == _DLE_) {
                    //special case
                    checksum1 ^= rxData[i];
                    i++;
                }
                checksum1 ^= rxData[i];
                checksum2 ^= rxData[i];
            }
            try {
                if (checksum1 == rxData[counter] ||
                    checksum2 == rxData[counter]) {
                    correct = true;
                }
            } catch (ArgumentOutOfRangeException) {
            }
            return correct;
        }

        /// <summary>
        /// XOR of all bytes; an empty list gives 0. For 10 02 05 07 10 03 the result is 0x03.
        /// </summary>
        public byte GetChecksum(System.Collections.Generic.List<byte> txData) {
            byte checksum = 0;
            foreach (byte x in txData) {
                    checksum ^= x;
            }
            return checksum;
        }

        /// <summary>
        /// Works on a copy, so the caller's list is untouched unless both markers are found. On
        /// success the ref points at the copy, which starts at the DLE ETX. The ETX and checksum
        /// are left for the next FindStart to drop.
        /// </summary>
        public bool removeDlePacket(ref System.Collections.Generic.List<byte> rxData) {

            bool packetFetched = false;

            System.Collections.Generic.List<byte> rxData_ = new System.Collections.Generic.List<byte>(rxData);

            if (FindStart(ref rxData_)
                && FindEnd(ref rxData_)) {
                rxData = rxData_;
                packetFetched = true;
            }
            return packetFetched;
        }
    }

    public class DLE8bit {
        DLE dle;

        public DLE8bit() {
            dle = new DLE();
        }

        public bool CheckDlePacket(System.Collections.Generic.List<byte> rxData,
            ref byte unitFrom, ref byte unitTo, ref System.Collections.Generic.List<byte> data) {
            bool found = false;    //this will be true when the packet is found
            bool commErr = false;  //communications detected some problemes with incomming data
            bool complete = false; //support variable for breaking the for loop
            int counter = 0;      //position in input data

            //we will need some "local" copies so that the operation 
            //could be done and only if the packet is ok then changes are written.
            unitFrom = 0;
            unitTo = 0;

            found = dle.FindStart(ref rxData);
            if (found) {
                //check that we already have the whole package and
                //incomming error with DLE_STR and DLE_ETX are the same.
                if (dle.HaveEnd(ref rxData)) {
                    //now the real work 
                    counter = 2;
                    // Index 2 follows DLE STX. An address byte equal to DLE must arrive doubled.
                    unitFrom = rxData[counter++];
                    if (unitFrom == dle._DLE_) {
                        if (rxData[counter++] != dle._DLE_) {
                            commErr = true;
                        }
                    }
                    if (!commErr) {
                        unitTo = rxData[counter++];
                        if (unitTo == dle._DLE_) {
                            if (rxData[counter++] != dle._DLE_) {
                                commErr = true;
                            }
                        }
                    }
                    if (!commErr) {
                        complete = dle.FetchData(rxData, ref counter, ref data);
                        if (!complete) {
                            commErr = true;
                        }
                    }
                    if (!commErr) {
                        bool correctChecksum = dle.CheckChecksum(rxData, ref counter);
                        if (!correctChecksum) {
                            commErr = true;
                        }
                    }
                    if (commErr) {
                        // The frame is consumed here only on error, dropping the bytes parsed so
                        // far. A good frame is left in rxData, and an incomplete one stays until
                        // more bytes arrive.
                        rxData.RemoveRange(0, counter);
                    }
                } else {
                    //package is not loaded with DLE_ETX yet
                    //so continue with more bytes
                    commErr = true;
                }
            } else {
                //nothing is found but make next comparission
                commErr = true;
            }
            // Callers never get a partial address on failure.
            if (commErr) {
                unitFrom = 0;
                unitTo = 0;
                found = false;
            } else {
                found = true;
            }
            return found;
        }

        public bool removeDlePacket(ref System.Collections.Generic.List<byte> rxData) {
            return dle.removeDlePacket(ref rxData);
        }

        /// <summary>
        /// Frame: DLE STX, from, to, data, DLE ETX, checksum. Every 0x10 among the addresses and
        /// data is doubled. The checksum covers the stuffed bytes and markers and is not doubled
        /// itself, since the receiver reads it raw after DLE ETX. Example: (5, 7, empty) gives 10
        /// 02 05 07 10 03 03.
        /// </summary>
        public System.Collections.Generic.List<byte> PrepareRS485Packet(byte unitFrom, byte unitTo,
            System.Collections.Generic.List<byte> data) {

            System.Collections.Generic.List<byte> packet =
                new System.Collections.Generic.List<byte>();

            //Beginning of the package:
            packet.Add(dle._DLE_);
            packet.Add(dle._STX_);

            //From
            packet.Add(unitFrom);
            if (unitFrom == dle._DLE_) {
                packet.Add(dle._DLE_);
            }
            //to
            packet.Add(unitTo);
            if (unitTo == dle._DLE_) {
                packet.Add(dle._DLE_);
            }

            //Data
            foreach (byte c in data) {
                packet.Add(c);
                if (c == dle._DLE_) {
                    packet.Add(dle._DLE_);
                }
            }

            //End of the package:
            packet.Add(dle._DLE_);
            packet.Add(dle._ETX_);

            //Chechsum goes as the last byte of the packet:
            packet.Add(dle.GetChecksum(packet));

            return packet;
        }
    }

    public class DLE16bit {
        DLE dle;

        public DLE16bit() {
            dle = new DLE();
        }

        public bool CheckDlePacket(System.Collections.Generic.List<byte> rxData,
            ref int unitFrom, ref int unitTo, ref System.Collections.Generic.List<byte> data) {
            
            //format of received packet:
            //DLE_|STX_|FROM|TO|DATA|DLE_|ETX_|
            bool found = false;    //this will be true when the packet is found
            bool commErr = false;  //communications detected some problemes with incomming data
            bool complete = false; //support variable for breaking the for loop
            int counter = 0;      //position in input data

            //we will need some "local" copies so that the operation 
            //could be done and only if the packet is ok then changes are written.
            unitFrom = 0;
            unitTo = 0;

            found = dle.FindStart(ref rxData);
            if (found) {
                //check that we already have the whole package and
                //incomming error with DLE_STR and DLE_ETX are the same.
                if (dle.HaveEnd(ref rxData)) {
                    //now the real work 
                    counter = 2;
                    // Each address is two bytes, high first, each stuffed like data. Example: 01
                    // 10 10 gives 0x0110.
                    Byte addressByte = rxData[counter++];
                    if (addressByte == dle._DLE_) {
                        if (rxData[counter++] != dle._DLE_) {
                            commErr = true;
                        }
                    }
                    // Set even on error; the reset below clears it.
                    unitFrom = addressByte << 8;
                    if (!commErr) {
                        addressByte = rxData[counter++];
                        if (addressByte == dle._DLE_) {
                            if (rxData[counter++] != dle._DLE_) {
                                commErr = true;
                            }
                        }
                        unitFrom = unitFrom | addressByte;
                    }
                    if (!commErr) {
                        addressByte = rxData[counter++];
                        if (addressByte == dle._DLE_) {
                            if (rxData[counter++] != dle._DLE_) {
                                commErr = true;
                            }
                        }
                        unitTo = addressByte << 8;
                    }
                    if (!commErr) {
                        addressByte = rxData[counter++];
                        if (addressByte == dle._DLE_) {
                            if (rxData[counter++] != dle._DLE_) {
                                commErr = true;
                            }
                        }
                        unitTo = unitTo | addressByte;
                    }

                    if (!commErr) {
                        complete = dle.FetchData(rxData, ref counter, ref data);
                        if (!complete) {  
                            commErr = true; //no end then error in the package
                        }
                    }
                    if (!commErr) {
                        bool correctChecksum = dle.CheckChecksum(rxData, ref counter);
                        if (!correctChecksum) {
                            // Prints the whole buffer before the bad frame is removed below.
                            System.Console.WriteLine("Checksum :\t");
                            foreach (byte x in rxData) {
                                System.Console.Write("{0:X2} ", x);
                            }
                            System.Console.WriteLine();
                            commErr = true;
                        }
                    }
                    if (commErr) {
                        rxData.RemoveRange(0, counter);
                    }
                } else {
                    //package is not loaded with DLE_ETX yet
                    //so continue with more bytes
                    commErr = true;
                }
            } else {
                //nothing is found but make next comparission
                commErr = true;
            }
            if (commErr) {
                unitFrom = 0;
                unitTo = 0;
                found = false;
            } else {
                found = true;
            }
            return found;
        }
        public bool removeDlePacket(ref System.Collections.Generic.List<byte> rxData) {
            return dle.removeDlePacket(ref rxData);
        }

        public System.Collections.Generic.List<byte> PrepareRS485Packet(int unitFrom, int unitTo,
            System.Collections.Generic.List<byte> data) {

            System.Collections.Generic.List<byte> packet =
                new System.Collections.Generic.List<byte>();
            //Beginning of the package:
            packet.Add(dle._DLE_);
            packet.Add(dle._STX_);
            //From
            packet.Add((byte)(unitFrom >> 8));
            if ((byte)(unitFrom >> 8) == dle._DLE_) {
                packet.Add(dle._DLE_);
            }

            packet.Add((byte)(unitFrom & 0xFF));
            if ((byte)(unitFrom & 0xFF) == dle._DLE_) {
                packet.Add(dle._DLE_);
            }
            //to
            packet.Add((byte)(unitTo >> 8));
            if ((byte)(unitTo >> 8) == dle._DLE_) {
                packet.Add(dle._DLE_);
            }

            packet.Add((byte)(unitTo & 0xFF));
            if ((byte)(unitTo & 0xFF) == dle._DLE_) {
                packet.Add(dle._DLE_);
            }
            //Data
            foreach (byte c in data) {
                packet.Add(c);
                if (c == dle._DLE_) {
                    packet.Add(dle._DLE_);
                }
            }
            //End of the package:
            packet.Add(dle._DLE_);
            packet.Add(dle._ETX_);
            //Chechsum goes as the last byte of the packet:
            packet.Add(dle.GetChecksum(packet));

            return packet;
        }
    }
}
