/*
 * Tracks the state of a batch geocoding job on the HERE batch geocoder. Update either polls the
 * job's status URL using RequestId or, when simulating, steps the Status through fixed values on
 * successive calls; real XML responses go to Parse, which resets every field and refills them from
 * the Response element. RequestId has a private setter and is only filled by Parse, so a response
 * naming the job must be parsed before Update can poll it. Fetch and parse failures set Error and
 * ErrorMessage instead of throwing, and PrintStatus and GetStatusDescription format the current
 * fields.
 */
namespace VRSolverDesktop {
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using System.Windows;
    
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    public class GeocodeJobStatus {
        public enum State {
            Accepted, Cancelled, Completed, Deleted, Failed, Running, Submitted, Unknown
        }

        /// <summary>
        /// Before any Parse this holds Accepted, the enum's first value; Parse resets it to
        /// Unknown.
        /// </summary>
        internal State Status;

        internal bool Error {
            get;
            set;
        }

        internal string ErrorMessage {
            get;
            set;
        }
        
        internal string RequestId {
            get;
            private set;
        }

        /// <summary>
        /// This count and the others below are set only by Parse from elements of the same name; a
        /// missing element leaves its count at 0.
        /// </summary>
        internal int TotalCount {
            get;
            private set;
        }

        internal int ValidCount {
            get;
            private set;
        }

        internal int InvalidCount {
            get;
            private set;
        }

        internal int ProcessedCount {
            get;
            private set;
        }

        internal int PendingCount {
            get;
            private set;
        }

        internal int SuccessCount {
            get;
            private set;
        }

        internal int ErrorCount {
            get;
            private set;
        }

        /// <summary>
        /// Parsed with the invariant culture; a missing element leaves DateTime's default value, as
        /// does JobFinished.
        /// </summary>
        internal DateTime JobStarted {
            get;
            private set;
        }

        internal DateTime JobFinished {
            get;
            private set;
        }
        
        /// <summary>
        /// Resetting every field first means no value from an earlier response survives a newer
        /// one. The input must have a root ns2:SearchBatch containing Response elements whose
        /// children are matched by exact, case-sensitive name.
        /// </summary>
        internal void Parse(string responseString) {
            Error = false;
            ErrorMessage = "";
            RequestId = "";
            TotalCount = 0;
            ValidCount = 0;
            InvalidCount = 0;
            ProcessedCount = 0;
            PendingCount = 0;
            SuccessCount = 0;
            ErrorCount = 0;
            JobStarted = new DateTime();
            JobFinished = new DateTime();
            Status = State.Unknown;

            // Invariant culture makes counts and timestamps parse the same way regardless of the
            // machine's locale.
            System.Globalization.CultureInfo info = System.Globalization.CultureInfo.InvariantCulture;
            var xmlReaderSettings = new System.Xml.XmlReaderSettings();
            // Fragment conformance accepts input without an XML declaration, and skipping
            // whitespace and comments keeps those nodes away from the name checks below.
            xmlReaderSettings.ConformanceLevel = System.Xml.ConformanceLevel.Fragment;
            xmlReaderSettings.IgnoreWhitespace = true;
            xmlReaderSettings.IgnoreComments = true;
            System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new System.IO.StringReader(responseString), xmlReaderSettings);
            try {
                // MoveToContent skips to the first element; ReadStartElement throws if that is not
                // ns2:SearchBatch, and the catch then sets Error.
                reader.MoveToContent();
                reader.ReadStartElement("ns2:SearchBatch");

                // Runs until the closing ns2:SearchBatch tag; empty elements at this level are
                // skipped, and any other element must be a Response.
                while (!reader.EOF && !reader.Name.Equals("ns2:SearchBatch", StringComparison.Ordinal)) {
                    if (reader.IsEmptyElement) {
                        reader.Read();
                    } else {
                        reader.ReadStartElement("Response");

                        // Stops on the Response end tag, whose Name is also Response. If the inner
                        // loop breaks on an unknown child instead, the ReadEndElement after it is
                        // not on that end tag, throws, and Parse ends with Error set.
                        while (!reader.Name.Equals("Response", StringComparison.Ordinal)) {
                            if (reader.Name.Equals("Status", StringComparison.Ordinal)) {
                                // Matched case-insensitively; an unrecognized value is only logged
                                // and leaves Status unchanged, which is Unknown if no earlier
                                // Status element was read.
                                string statusString = reader.ReadElementContentAsString();
                                if (statusString.Equals("accepted", StringComparison.OrdinalIgnoreCase)) {
                                    Status = State.Accepted;
                                } else if (statusString.Equals("cancelled", StringComparison.OrdinalIgnoreCase)) {
                                    Status = State.Cancelled;
                                } else if (statusString.Equals("completed", StringComparison.OrdinalIgnoreCase)) {
                                    Status = State.Completed;
                                } else if (statusString.Equals("deleted", StringComparison.OrdinalIgnoreCase)) {
                                    Status = State.Deleted;
                                } else if (statusString.Equals("failed", StringComparison.OrdinalIgnoreCase)) {
                                    Status = State.Failed;
                                } else if (statusString.Equals("running", StringComparison.OrdinalIgnoreCase)) {
                                    Status = State.Running;
                                } else if (statusString.Equals("submitted", StringComparison.OrdinalIgnoreCase)) {
                                    Status = State.Submitted;
                                } else {
                                    Console.WriteLine("Warning : Unknown status '" + statusString + "'");
                                }
                            } else if (reader.Name.Equals("MetaInfo", StringComparison.Ordinal)) {
                                // MetaInfo is read as holding just RequestId; any other or
                                // additional child leaves the reader off the MetaInfo end tag, so
                                // ReadEndElement throws and Error is set.
                                reader.ReadStartElement("MetaInfo");
                                if (reader.Name.Equals("RequestId", StringComparison.Ordinal)) {
                                    RequestId = reader.ReadElementContentAsString();
                                } else {
                                    Console.WriteLine("Error: Unknown element <" + reader.Name + "> (" + GetLineAndPos(reader) + ").");
                                }
                                reader.ReadEndElement();

                            } else if (reader.Name.Equals("TotalCount", StringComparison.Ordinal)) {
                                // int.Parse throws on non-numeric or out-of-range text, and the
                                // catch turns that into Error with the parser's message.
                                TotalCount = int.Parse(reader.ReadElementContentAsString(), info);
                            } else if (reader.Name.Equals("ValidCount", StringComparison.Ordinal)) {
                                ValidCount = int.Parse(reader.ReadElementContentAsString(), info);
                            } else if (reader.Name.Equals("InvalidCount", StringComparison.Ordinal)) {
                                InvalidCount = int.Parse(reader.ReadElementContentAsString(), info);
                            } else if (reader.Name.Equals("ProcessedCount", StringComparison.Ordinal)) {
                                ProcessedCount = int.Parse(reader.ReadElementContentAsString(), info);
                            } else if (reader.Name.Equals("PendingCount", StringComparison.Ordinal)) {
                                PendingCount = int.Parse(reader.ReadElementContentAsString(), info);
                            } else if (reader.Name.Equals("SuccessCount", StringComparison.Ordinal)) {
                                SuccessCount = int.Parse(reader.ReadElementContentAsString(), info);
                            } else if (reader.Name.Equals("ErrorCount", StringComparison.Ordinal)) {
                                ErrorCount = int.Parse(reader.ReadElementContentAsString(), info);
                            } else if (reader.Name.Equals("JobStarted", StringComparison.Ordinal)) {
                                string time = reader.ReadElementContentAsString();
                                JobStarted = DateTime.Parse(time, info);
                            } else if (reader.Name.Equals("JobFinished", StringComparison.Ordinal)) {
                                string time = reader.ReadElementContentAsString();
                                JobFinished = DateTime.Parse(time, info);
                            } else {
                                Console.WriteLine("Error: Unknown element <" + reader.Name + "> (" + GetLineAndPos(reader) + ").");
                                break;
                            }
                        }

                        reader.ReadEndElement();
                    }
                }
            } catch (Exception ex) {
                Error = true;
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Readers made by XmlReader.Create implement IXmlLineInfo, which supplies the 1-based line
        /// and column of the current node.
        /// </summary>
        internal static string GetLineAndPos(System.Xml.XmlReader reader) {
            System.Xml.IXmlLineInfo lineInfo = reader as System.Xml.IXmlLineInfo;
            return "line " + lineInfo.LineNumber + ", pos " + lineInfo.LinePosition;
        }

        /// <summary>
        /// Counts Update calls on this instance; only the simulated path reads it.
        /// </summary>
        private int updates = 0;


        /// <summary>
        /// Returns false only when the real request or the code around it throws; a malformed
        /// response caught inside Parse still returns true, with Error set.
        /// </summary>
        internal async Task<bool> Update(string appCode, string appID, bool simulate) {
            ++updates;
            // Each simulated call waits two seconds: call 1 gives Accepted, calls 2 to 4 Running,
            // call 5 Completed, and calls 6 onward Running again.
            if (simulate) {
                await Task.Delay(2000);
                if (updates == 5) {
                    this.Status = State.Completed;
                } else if (updates == 1) {
                    this.Status = State.Accepted;
                } else {
                    this.Status = State.Running;
                }
            } else {
                try {
                    var responseString = "";
                    // appCode and appID are the service credentials passed by the caller; HTTP
                    // error statuses surface from GetResponseAsync as WebException and reach the
                    // catch below.
                    using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)await (System.Net.HttpWebRequest.Create("https://batch.geocoder.api.here.com/6.2/jobs/" + RequestId + "?action=status&app_code=" + appCode + "&app_id=" + appID)).GetResponseAsync()) {
                        using (Stream dataStream = response.GetResponseStream()) {
                            using (var reader = new StreamReader(dataStream)) {
                                // Wait blocks the calling thread until the whole body has been
                                // read, and only then is Result read.
                                var readToEndTask = reader.ReadToEndAsync();
                                readToEndTask.Wait();
                                responseString = readToEndTask.Result;
                            }
                        }
                    }
                    // Parse reports its own failures through Error rather than throwing.
                    Parse(responseString);
                } catch (Exception e) {
                    Console.WriteLine("Exception : " + e);
                    Error = true;
                    ErrorMessage = e.Message;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes every field to the console, one per line, for diagnostics.
        /// </summary>
        internal void PrintStatus() {
            Console.WriteLine("-----------------------");
            Console.WriteLine("----- Job Status ------");
            Console.WriteLine("-----------------------");
            Console.WriteLine("Status =        " + Status.ToString());
            Console.WriteLine("RequestId =     " + RequestId);
            Console.WriteLine("TotalCount =    " + TotalCount);
            Console.WriteLine("ValidCount =    " + ValidCount);
            Console.WriteLine("InvalidCount =  " + InvalidCount);
            Console.WriteLine("ProcessedCount =" + ProcessedCount);
            Console.WriteLine("PendingCount =  " + PendingCount);
            Console.WriteLine("SuccessCount =  " + SuccessCount);
            Console.WriteLine("ErrorCount =    " + ErrorCount);
            Console.WriteLine("JobStarted =    " + JobStarted.ToString());
            Console.WriteLine("JobFinished =   " + JobFinished.ToString());
            Console.WriteLine("Error =         " + Error.ToString());
            Console.WriteLine("ErrorMessage =  " + ErrorMessage);
            Console.WriteLine("-----------------------");
        }

        /// <summary>
        /// Only a Completed job gets the count breakdown; any other state, Failed included, shows
        /// just its name.
        /// </summary>
        internal string GetStatusDescription() {
            if (Status == State.Completed) {
                return "Job status : " + Status.ToString() + "\n Total addresses\t= " + TotalCount + "\n Processed\t= " + ProcessedCount + "\n Successful\t= " + SuccessCount + "\n Failed\t\t= " + ErrorCount;
            } else {
                return "Job status : " + Status.ToString();
            }
        }
    }
}
