/*
 * Builds FLEXML command documents, frames them with a length-and-CRC header for sending, reads
 * results out of reply documents, and can make canned replies. A command message comes from the
 * first constructor, which creates the command element that AddCommandAttribute then extends.
 * CmdBuffer serializes the header and body again each time it is read, so attributes must be added
 * before it is read. A reply is wrapped by the XDocument constructor and read through ReplyResult,
 * ReplyResultCmd and GetDetails. SimulateReply fills a separate reply document from the command in
 * xmlData, which XMLReply, GenerateXMLHeaderReply and ReplyBuffer then frame the same way as a
 * command.
 */
using System;
using System.Xml.Linq;
using System.Text;
using System.Linq;
using DamienG.Security.Cryptography;

namespace SPCIntegration
{
    public class FlexMLMessage
    {
        /// <summary>
        /// Holds either a command document (root FLEXML_CMD) or a received reply (root
        /// FLEXML_REPLY), depending on which constructor built the object.
        /// </summary>
        public XDocument xmlData { get; private set; }
        public string ErrorMessage;
        /// <summary>
        /// Set only by SimulateReply; XMLReply, GenerateXMLHeaderReply and ReplyBuffer need it to
        /// have run first.
        /// </summary>
        private XDocument xmlReplyData; 

        // Constructor for sending commands
        public FlexMLMessage(string cmd, string userName, string userPwd)
        {
            // The command element is the root's only child, so later lookups that take the first
            // descendant of FLEXML_CMD reach it.
            xmlData = new XDocument(new XElement("FLEXML_CMD",
                new XAttribute("VER", "1.0"),
                new XAttribute("PANEL_USERNAME", userName),
                new XAttribute("PANEL_PASSWORD", userPwd),
                new XElement(cmd)
                ));
        }

        public string GenerateXMLHeader()
        {
            // Uses the unformatted XMLString, the same text CmdBuffer puts after the header, so
            // the header's length and CRC match the bytes that follow it.
            return GenerateXMLHeader(XMLString);
        }

        public string GenerateXMLHeader(string xml)
        {
            // Length and CRC describe the UTF-8 bytes of the exact string passed in, as CmdBuffer
            // sends them. Any later change to that string's formatting would invalidate them.
            var xmlBytes = Encoding.UTF8.GetBytes(xml);
            var xmlstrlen = xmlBytes.Length;
            // The CRC-32 covers the UTF-8 bytes, not the characters, so non-ASCII user names
            // change both values.
            var crc = Crc32.Compute(xmlBytes);
            // With XML_COMPRESS at 0, the compressed length XML_CLEN equals XML_LEN, and the
            // binary part is declared empty.
            XDocument header = new XDocument(
                new XElement("FLEXML",
                new XAttribute("XML_COMPRESS", "0"),
                new XAttribute("XML_CLEN", xmlstrlen),
                new XAttribute("XML_LEN", xmlstrlen),
                new XAttribute("XML_CRC", crc),
                new XAttribute("BIN_LEN", 0),
                new XAttribute("BIN_CRC", 0)
                ));
            return header.ToString(SaveOptions.DisableFormatting);
        }

        public string XMLString
        {
            get
            {
                // DisableFormatting keeps whitespace out, so this string is byte-identical between
                // header calculation and sending.
                return xmlData.ToString(SaveOptions.DisableFormatting);
            }
        }

        public  byte[] CmdBuffer
        {
            get
            {
                // Header and body are each followed by a NUL byte, so a reader can split them
                // without parsing.
                var dataBuffer = Encoding.UTF8.GetBytes(string.Format("{0}\0{1}\0", GenerateXMLHeader(), XMLString));
                // Rounds up to a multiple of 16: 100 bytes gives (100 + 15) / 16 * 16 = 112, and 0
                // bytes gives 0.
                byte[] buf = new byte[((dataBuffer.Length + 16 - 1) / 16 * 16)];
                // The buffer is filled with random bytes before the copy, so only the padding past
                // the data stays random; 112 bytes of space for 100 bytes of data leaves 12 random
                // bytes.
                new Random().NextBytes(buf);
                Buffer.BlockCopy(dataBuffer, 0, buf, 0, dataBuffer.Length);
                return buf;
            }
        }

        /// <summary>
        /// Add attribute to the command element
        /// </summary>
        internal void AddCommandAttribute(string attr, System.DateTime val)
        {
            // Writes two-digit hour, minute, second, day and month and a four-digit year, 14
            // characters in all, with no separators.
            AddCommandAttribute(attr, val.ToString("HHmmssddMMyyyy"));
        }

        internal void AddCommandAttribute(string attr, int val)
        {
            AddCommandAttribute(attr, val.ToString());
        }

        internal void AddCommandAttribute(string attr, string val)
        {
            // Attaches to the command element created by the constructor; adding an attribute name
            // that is already present makes XElement.Add throw InvalidOperationException.
            this.xmlData.Element("FLEXML_CMD").Descendants().First().Add(new XAttribute(attr, val));
        }
        
        
        /// <summary>
        /// CMD reply
        /// </summary>
        public string ReplyResult
        {
            // Needs a message built from a reply document; the reply element is the first child of
            // FLEXML_REPLY.
            get { return this.xmlData.Element("FLEXML_REPLY").Descendants().First().Attribute("RESULT").Value; }
        }

        public string ReplyResultCmd
        {
            // Same lookup as ReplyResult, but reads CMD_RESULT.
            get { return this.xmlData.Element("FLEXML_REPLY").Descendants().First().Attribute("CMD_RESULT").Value; }
        }

        internal void GetDetails(StringBuilder sb, string prefix)
        {
            try
            {
                // Goes two levels down, from the reply element to its first child, the detail
                // element; First throws InvalidOperationException when either level is empty,
                // which the catch below absorbs.
                foreach (var att in this.xmlData.Element("FLEXML_REPLY").Descendants().First().Descendants().First().Attributes())
                {
                    // Each attribute becomes one line, for example a prefix "  " and ZONE_ID 1
                    // give "  ZONE_ID=1" and a newline.
                    sb.AppendFormat("{0}{1}={2}\n", prefix, att.Name, att.Value);
                }
            }
            catch (InvalidOperationException)
            {
                // Detail elements might not be present
            }
        }

        public FlexMLMessage(XDocument cmdXML)
        {
            // Wraps the document as given; the reply getters expect a FLEXML_REPLY root.
            this.xmlData = cmdXML;
        }


        public void  SimulateReply()
        {
            // The command element's name, such as CMD_GET_AREA_STATUS, picks the canned content
            // below.
            var cmd = xmlData.Descendants("FLEXML_CMD").Descendants().FirstOrDefault().Name.LocalName;
            // Substring(4) drops the "CMD_" prefix, so CMD_GET_AREA_STATUS gets a
            // REPLY_GET_AREA_STATUS element with RESULT and CMD_RESULT at 0.
            this.xmlReplyData = new XDocument(
               new XElement("FLEXML_REPLY",
               new XAttribute("VER", "1.0"),
               new XElement("REPLY_" + cmd.Substring(4),
               new XAttribute("RESULT", 0),
               new XAttribute("CMD_RESULT", 0)
               )));

            // Stays null for a command that none of the checks below matches, and the reply then
            // has no detail element.
            XElement content = null;
            // The checks compare exact names, so at most one of them assigns content.
            if (cmd == "CMD_GET_PANEL_SUMMARY")
            {
                content = new XElement("PANEL_SUMMARY",
                    new XAttribute("SPC_TYPE", "SPC6000"),
                    new XAttribute("SPC_VARIANT", "300"),
                    new XAttribute("SPC_SERIAL_NO", "151634801"),
                    new XAttribute("SPC_FW_VERSION", "3.6.6 - B6.20274-M"),
                    new XAttribute("SPC_HW_VERSION", "1.4"),
                    new XAttribute("SPC_HW_VDS", "0"),
                    new XAttribute("INSTALLATION_ID", "1"),
                    new XAttribute("INSTALLATION_NAME", ""),
                    new XAttribute("INSTALLATION_DATE", "149912712"),
                    new XAttribute("INSTALLER_NAME", ""),
                    new XAttribute("INSTALLER_PHONE", ""),
                    new XAttribute("SPC_BATT_VOLT", "9.8V"),
                    new XAttribute("SPC_AUX_VOLT", "13.5V"),
                    new XAttribute("SPC_AUX_CURR", "250mA"),
                    new XAttribute("SPC_AC_FREQ", "50Hz"),
                    new XAttribute("SPC_TIME", "15061327052015"),
                    new XAttribute("SPC_RF_TYPE", "0"),
                    new XAttribute("SPC_RF_VERSION", "0"),
                    new XAttribute("ENG_MODE", "1"),
                    new XAttribute("PARTA_NAME", "Partset A"),
                    new XAttribute("PARTB_NAME", "Partset B"),
                    new XAttribute("PIN_DIGITS", "4"),
                    new XAttribute("INTR_GRADE", "0"),
                    new XAttribute("INTR_REGION", "2"),
                    new XAttribute("GLOBAL_MODE", "0"),
                    new XAttribute("TIME_SYSCFG", "15060727052015"),
                    new XAttribute("CRC_SYSCFG", "2750855155"),
                    new XAttribute("TIME_USERS", "00000901012015"),
                    new XAttribute("CRC_USERS", "2721352869"),
                    new XAttribute("LICENSE_KEY", "LICENSE_KEY_PLACEHOLDER"),
                    new XAttribute("MANUFACTURE_ACCESS", "1"),
                    new XAttribute("ENGINEER_ACCESS", "1")
                    );
            }

            if (cmd == "CMD_GET_AREA_STATUS")
            {
                content = new XElement("AREA_STATUS",
                    new XAttribute("AREA_ID","1"),
                    new XAttribute("AREA_NAME", "Area 1"),
                    new XAttribute("MODE","3"),
                    new XAttribute("PARTSETA_ENABLE", "0"),
                    new XAttribute("PARTSETB_ENABLE", "0"),
                    new XAttribute("LAST_SET_TIME", "08390727052015"),
                    new XAttribute("LAST_SET_USER_ID", "9999"),
                    new XAttribute("LAST_SET_USER_NAME", "Engineer"),
                    new XAttribute("LAST_UNSET_TIME", "14580226052015"),
                    new XAttribute("LAST_UNSET_USER_ID", "9999"),
                    new XAttribute("LAST_UNSET_USER_NAME", "Engineer"),
                    new XAttribute("LAST_ALARM", "08391627052015")
                    );
            }

            if (cmd == "CMD_GET_AREA_CHANGE_MODE_STATUS")
            {
                content = new XElement("AREA_CHANGE_MODE_STATUS", new XAttribute("AREA_ID","1"), new XAttribute("REASON_0","0"));
            }

            if (cmd == "CMD_AREA_CHANGE_MODE")
            {
                content = new XElement("AREA_CHANGE_MODE", new XAttribute("AREA_ID","1"), new XAttribute("RESULT","0"));
            }

            if (cmd == "CMD_DOOR_CONTROL")
            {
                content = new XElement("DOOR_CONTROL_RESULT",
                    new XAttribute("DOOR_ID","1"),
                    new XAttribute("RESULT","0"));
            }

            if (cmd == "CMD_GET_DOOR_STATUS")
            {
                content = new XElement("DOOR_STATUS",
                    new XAttribute("DOOR_ID","1"),
                    new XAttribute("DPS_INPUT","0"),
                    new XAttribute("DRS_INPUT","0"),
                    new XAttribute("STATUS","0"),
                    new XAttribute("MODE","0"),
                    new XAttribute("READER1_FORMAT","255"),
                    new XAttribute("READER2_FORMAT","255"),
                    new XAttribute("ZONE_ID","21"),
                    new XAttribute("ZONE_NAME","DOOR 1"),
                    new XAttribute("AREA_ID","1"),
                    new XAttribute("AREA_NAME","Area 1"),
                    new XAttribute("ENTRY_EXIT","0"),
                    new XAttribute("LOCK_ALLOWED","1"),
                    new XAttribute("UNLOCK_ALLOWED","1"),
                    new XAttribute("MOMENTARY_ALLOWED","1")
                    );
            }

            if (cmd == "CMD_ZONE_CONTROL")
            {
                content = new XElement("ZONE_CONTROL", new XAttribute("ZONE_ID","1"), new XAttribute("RESULT","0"));
            }


            if (cmd == "CMD_GET_ZONE_STATUS")
            {
                content = new XElement("ZONE_STATUS",
                    new XAttribute("ZONE_ID","1"),
                    new XAttribute("ZONE_NAME","Front door"),
                    new XAttribute("AREA_ID","1"),
                    new XAttribute("AREA_NAME","Area 1"),
                    new XAttribute("INPUT","0"),
                    new XAttribute("TYPE","0"),
                    new XAttribute("LOGIC_INPUT","0"),
                    new XAttribute("STATUS","0"),
                    new XAttribute("PROC_STATE","0"),
                    new XAttribute("ALARM_STATE","0"),
                    new XAttribute("INHIBIT_ALLOWED","1"),
                    new XAttribute("ISOLATE_ALLOWED","1")
                );
            }

            if (cmd == "CMD_GET_MG_STATUS")
            {
                content = new XElement("MG_STATUS",
                    new XAttribute("MG_ID", "1"),
                    new XAttribute("MG_NAME", "My MG1"),
                    new XAttribute("STATE", "0")
                    );
            }

            if (cmd == "CMD_MG_CONTROL")
            {
                content = new XElement("MG_CONTROL",
                    new XAttribute("MG_ID", "1"),
                    new XAttribute("RESULT", "0")
                    );
            }



            // The detail goes under the reply element, the layout GetDetails reads as the first
            // descendant of the first descendant.
            if (content != null)
                xmlReplyData.Descendants("FLEXML_REPLY").Descendants().FirstOrDefault().Add(content);
        }

        public string GenerateXMLHeaderReply()
        {
            // Header over the unformatted reply text, computed the same way as for a command.
            return GenerateXMLHeader(this.XMLReply);
        }

        public string XMLReply
        {
            get
            {
                // Throws NullReferenceException if SimulateReply has not run.
                return this.xmlReplyData.ToString(SaveOptions.DisableFormatting);
            }
        }
        public byte[] ReplyBuffer
        {
            get
            {
                // Same framing as CmdBuffer: header, NUL, reply, NUL, then random padding up to a
                // multiple of 16 bytes.
                var dataBuffer = Encoding.UTF8.GetBytes(string.Format("{0}\0{1}\0", GenerateXMLHeaderReply(), XMLReply));
                byte[] buf = new byte[((dataBuffer.Length + 16 - 1) / 16 * 16)];
                new Random().NextBytes(buf);
                Buffer.BlockCopy(dataBuffer, 0, buf, 0, dataBuffer.Length);
                return buf;
            }
        }

        
    }
}
