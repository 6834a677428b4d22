/*
 * Appends a semicolon-separated row to a CSV file whenever any of twenty numbered Value inputs has
 * changed since the last processing pass. Input change events only raise a shared flag;
 * processInternal then creates the file with a header if it is absent, appends a timestamped row,
 * publishes the file's last write time and clears the flag. Each input's display name is a column
 * title, editable as a "Value n Name" parameter, and editing it rewrites the header of an existing
 * file. The file path is a separate parameter and takes effect on the next logged change.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace org.symefen.lumos.Kernel.Input.v2.Worker {
    public class CSVLoggingNode : AbstractNode {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(CSVLoggingNode));

        private const string P_FilePath = "FilePath";

        public static readonly string NAME = DummyT._("CSV Logging");

        public static readonly string CSVLOGGING_TYPE = "__CSV_LOGGING";

        private string path = @"C:\Users\Public\Documents\csvlog.csv";

        private bool newValues;
        private IGraphNodeOutputPort outputLastWrite;

        public CSVLoggingNode(GraphNodeID id) : base(id, CSVLOGGING_TYPE, KnownCategories.LOGGING) {
            Name = NAME;
        }

        public override void AddDefaultPorts() {
            // Creates or reuses ports Value 1 to Value 20; the handlers only set newValues, so
            // changes are batched into at most one row per processing pass.
            for (int i = 1; i <= 20; i++) {
                var name = $"Value {i}";
                var port = Inputs.SingleOrDefault(c => c.Name == name) ?? AddInputPort(default, name);
                port.ShortName = DummyT._(name);
                port.DisplayName = name;
                port.ShowAsParameter = false;
                port.InputValueChanged += (sender, value) => {
                    newValues = true;
                };
            }
            outputLastWrite = Outputs.SingleOrDefault(c => c.Name == "Last Write") ?? AddOutputPort(default, "Last Write");
            outputLastWrite.ShortName = DummyT._("Last Write");

            // Cleared after wiring so no row is written until an input changes once the ports are
            // set up.
            newValues = false;
        }

        protected override void processInternal(NodeProcessContext context) {
            base.processInternal(context);
            if (newValues) {
                CreateFile();
                // Exceptions from CreateFile or WriteLog leave newValues set, so the next pass
                // tries again; Last Write is only updated when the file exists.
                WriteLog();
                if (File.Exists(path)) outputLastWrite.Value = File.GetLastWriteTime(path);
                newValues = false;
            }
        }

        private void CreateFile() {
            if (!File.Exists(path)) {
                using (var s = new StreamWriter(File.Create(path))) {
                    var v = new StringBuilder();
                    v.Append("Timestamp");
                    // Header, rows and parameters all use the same "Value " prefix filter over
                    // Inputs, so columns line up in the order Inputs yields the ports.
                    foreach (var port in Inputs.Where(i => i.Name.StartsWith("Value "))) {
                        v.Append(";");
                        v.Append(port.DisplayName);
                    }
                    s.WriteLine(v.ToString());
                }
            }
        }

        /// <summary>
        /// Rebuilds the header from current display names and swaps it for the first line, keeping
        /// data rows; an empty file makes lines[0] throw, and every error here is logged rather
        /// than thrown.
        /// </summary>
        private void ReplaceNames() {
            try {
                if (File.Exists(path)) {
                    var v = new StringBuilder();
                    v.Append("Timestamp");
                    foreach (var port in Inputs.Where(i => i.Name.StartsWith("Value "))) {
                        v.Append(";");
                        v.Append(port.DisplayName);
                    }
                    var lines = File.ReadAllLines(path);
                    lines[0] = v.ToString();

                    File.WriteAllLines(path, lines);
                }
            } catch (Exception ex) {
                log.Error(String.Empty, ex);
            }
        }

        private void WriteLog() {
            if (File.Exists(path)) {
                // Delimiter using csv = ";"
                using (StreamWriter w = File.AppendText(path)) {
                    var v = new StringBuilder();
                    // Local time as day.month.year hours:minutes:seconds.milliseconds; a null
                    // input value yields an empty field after its semicolon.
                    v.Append(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff", CultureInfo.CurrentCulture));
                    foreach (var port in Inputs.Where(i => i.Name.StartsWith("Value "))) {
                        v.Append(";");
                        v.Append(port.Value?.ToString());
                    }
                    w.WriteLine(v.ToString());
                }
            }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal {
            get {
                yield return new GraphNodeParameter(P_FilePath, typeof(string));
                foreach (var port in Inputs.Where(i => i.Name.StartsWith("Value "))) {
                    yield return new GraphNodeParameter(port.Name + " Name", typeof(string));
                }
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter) {
            if (parameter.Name.StartsWith("Value ") && parameter.Name.EndsWith(" Name")) {
                // For "Value 3 Name", removing " Name" gives "Value 3", the port whose display
                // name is returned; with no such port the lookup falls through to the switch and
                // then the base class.
                var port = Inputs.SingleOrDefault(i => i.Name.Equals(parameter.Name.Replace(" Name", "")));
                if (port != null) return port.DisplayName;
            }
            switch (parameter.Name) {
                case P_FilePath:
                    return path;
                default:
                    return base.getParameterInternal(parameter);
            }
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value) {
            if (parameter.Name.StartsWith("Value ") && parameter.Name.EndsWith(" Name")) {
                var port = Inputs.SingleOrDefault(i => i.Name.Equals(parameter.Name.Replace(" Name", "")));
                if (port != null) {
                    var s = value as string;
                    // The header is rewritten only when the name actually differs, yet true is
                    // returned either way.
                    if (!port.DisplayName.Equals(s)) {
                        port.DisplayName = value as string;
                        ReplaceNames();
                    }
                    return true;
                }
            }
            switch (parameter.Name) {
                case P_FilePath:
                    // Takes effect on the next pass with new values; the old file is left as is
                    // and a new one gets its own header.
                    path = (string)value;
                    return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value) {
            // Any name of the "Value … Name" form is accepted as a string, even one with no
            // matching port.
            if (parameter.Name.StartsWith("Value ") && parameter.Name.EndsWith(" Name")) return value is string;
            else
                switch (parameter.Name) {
                    case P_FilePath:
                        return value is string;
                }

            return base.testParameterInternal(parameter, value);
        }
    }
}
