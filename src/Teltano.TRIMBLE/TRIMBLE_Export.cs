/*
 * Exports field records (boundaries, headlands, AB lines and curves, adaptive curves and flags) in
 * two layouts. One is a set of shapefiles with a .pos marker under AgGPS/Data/Client/Farm/Field.
 * The other is an in-memory FarmModel summary that TMXWriter writes under the output path.
 * Export_Trimble checks the license, optionally loads existing AgData content, finds or creates
 * each field through CFFSetup, then calls the Add methods; each Add method soft-deletes the old
 * items of its own kind before adding new ones. The Add methods read the per-field instance fields
 * CLIENT, FARM, FIELD, _ptoRef and _outputFormat, so those must be set before every call, and the
 * methods store failures in _exception instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using Teltano.FieldData;
using Teltano.GeoAPI;
using Teltano.Licensing;
using Trimble.Ag.FarmModel;
using Trimble.Ag.FarmModel.Extensions.DefaultValueExtensions;
using Trimble.Ag.FarmModel.Guidance;
using Trimble.Ag.FarmModel.Spatial;
using Trimble.Ag.FarmModel.TMX;
using ABLine = Teltano.FieldData.ABLine;
using Field = Trimble.Ag.FarmModel.Field;
using Point = Trimble.Ag.FarmModel.Spatial.Point;
using Polygon = Trimble.Ag.FarmModel.Spatial.Polygon;
using MultiPolygon = Trimble.Ag.FarmModel.Spatial.MultiPolygon;
using Line = Trimble.Ag.FarmModel.Spatial.Line;

namespace Teltano.TRIMBLE
{
    /// <summary>
    /// Holds one export session: the license result, the output root, the chosen format, the
    /// summary that collects FarmModel entries, and the per-field values the Add methods read. The
    /// job-name and curve-name lists are static, so every instance in the process shares them.
    /// </summary>
    public class TRIMBLE_EXPORT
    {
        /// <summary>
        /// Selects the targets. AgData fills the summary for TMXWriter, AgGPS writes shapefiles
        /// under basePath, and Both does each. The Add methods test _outputFormat for every item,
        /// so its value at the moment of the call decides what they produce.
        /// </summary>
        public enum TrimbleFormat
        {
            AgData,
            AgGPS,
            Both
        }

        //Atributes
        private string _outputPath;
        /// <summary>
        /// When true, the points of AB curves and adaptive curves pass through
        /// Espacamento_Minimo(15) before export; straight AB lines are not affected.
        /// </summary>
        private bool _ipts;
        /// <summary>
        /// Read by every Add method. In the job-name branch Export_Trimble overwrites it for each
        /// pass and restores it after each job.
        /// </summary>
        private TrimbleFormat _outputFormat;
        /// <summary>
        /// Names already used in the current guidance or adaptive export, used to tell a repeated
        /// name from a new one. Each user replaces it with a fresh list first, so names are
        /// compared only within one call, or within one section of AddABTracks.
        /// </summary>
        private static List<string> LCurvesNames = new List<string>();
        /// <summary>
        /// Set from the Export_Trimble argument only when that argument is true. LoadJobsFile and
        /// CreateJobFolders return at once while it is false.
        /// </summary>
        private bool _jobNamesFolders=false;
        /// <summary>
        /// Job names read from the jobs file. Because it is static, a list loaded by one instance
        /// stays visible to the others until the next LoadJobsFile clears it.
        /// </summary>
        private static List<string> LJobNames = new List<string>();
        /// <summary>
        /// Result of the feature check done in the constructor. While it is false, Export_Trimble
        /// only copies the license provider's exception and returns false.
        /// </summary>
        public bool authorized { get; private set; }
        /// <summary>
        /// Id attribute written on every row of Boundary.shp: external boundaries, external
        /// headlands and internal headlands alike.
        /// </summary>
        internal int _id_Lim_Ext;
        /// <summary>
        /// Id attribute for straight AB line rows in Swaths.shp; AB curve rows use _id_CAB instead.
        /// </summary>
        internal int _id_LAB;
        /// <summary>
        /// Starts as a non-null placeholder. Each failure from the license check, an Add method or
        /// the AgData write overwrites it, so only the latest failure is kept.
        /// </summary>
        public Exception _exception = new Exception();

        /// <summary>
        /// Root for shapefile output, AgGPS/Data under the output path. Export_Trimble sets it only
        /// when the format includes AgGPS.
        /// </summary>
        internal string basePath = string.Empty;
        /// <summary>
        /// Reference point used to name the .pos file. Export_Trimble resets it for each field. The
        /// Add methods then take the first point they meet while its X is NaN.
        /// </summary>
        internal Coordinate _ptoRef = new Coordinate();
        /// <summary>
        /// Client, farm and field names of the field being exported. The Add methods build the
        /// shapefile folder basePath/CLIENT/FARM/FIELD from them; in the job branch CLIENT carries
        /// a job suffix for a while.
        /// </summary>
        internal string CLIENT = string.Empty;
        internal string FARM = string.Empty;
        internal string FIELD = string.Empty;

        /// <summary>
        /// Collects clients, farms and fields for the AgData output. It may first be filled from an
        /// existing AgData folder, so CFFSetup can reuse entries already on disk. Export_Trimble
        /// disposes it at the end of a run.
        /// </summary>
        private Summary summaryW = new Summary();
        /// <summary>
        /// Writes summaryW to the output path after all fields are processed, and only when the
        /// requested format includes AgData.
        /// </summary>
        private TMXWriter TMX_writer = new TMXWriter();

        /// <summary>
        /// Id values for the shapefile attribute tables: non-passable and passable internal
        /// boundaries, AB curves, adaptive curves and flags. For adaptive curves this is the Id of
        /// the first group, and each later group adds 10.
        /// </summary>
        internal int _id_Lim_Int_NPassable = -501;
        internal int _id_Lim_Int_Passable = 2513;
        internal int _id_CAB = 1;
        internal int _id_Adapt = 1517;
        internal int _id_Flag = 3000;
        /// <summary>
        /// Name given to every adaptive curve in AddAdaptiveCurve while useNewVersionName is true;
        /// it replaces the name derived from the group.
        /// </summary>
        public string defaultCurveName = "Line";
        public bool useNewVersionName = true;

        //Construtor
        public TRIMBLE_EXPORT(string secret, string outputPath)
        {
            // The provider is initialized with this instance's secret before the feature check,
            // and the result is decided once here; Export_Trimble does not check again.
            LicenseProvider.Initialize(secret, "");
            authorized = LicenseProvider.ValidateFeature("TRIMBLE-EXP");
            _outputPath = outputPath;
        }

        //Methods
        public bool Export_Trimble(List<FieldData.Field> LFields, TrimbleFormat outputFormat, bool ipts = false, bool farmNameOnFieldName = false, bool groupNameOnFieldName = false, bool JobNamesFolders = false)
        {
            // When not authorized, returns false without touching any files; the cause comes from
            // the license provider.
            if (!authorized)
            {
                _exception = LicenseProvider.exception;
                return false;
            }
            //Variáveis gerais
            _ipts = ipts;
            _outputFormat = outputFormat;

            //Leitura do AgData, caso necessario
            if (_outputFormat == TrimbleFormat.AgData || _outputFormat == TrimbleFormat.Both)//lê se deve ser salvo no AgData também
            {
                // Loading an existing AgData folder into summaryW first lets CFFSetup find fields
                // that are already there and lets the Add methods soft-delete their old items. The
                // written output then merges with the earlier content. Without the folder the
                // summary starts empty.
                string agDataPathRead = Path.Combine(_outputPath, "AgData");
                if (Directory.Exists(agDataPathRead))
                {
                    TMXReader tmxReader = new TMXReader();
                    tmxReader.ValidateFolder(agDataPathRead);
                    tmxReader.ReadFiles(summaryW);
                }
            }

            //Preparações de diretórios dos arquivos para AgGPS
            if (JobNamesFolders == true)//Onde salvar arquivos
            {
                // The flag must be set before LoadJobsFile, which clears the job list and returns
                // without reading while _jobNamesFolders is false.
                _jobNamesFolders = JobNamesFolders;
                LoadJobsFile("TRIMBLE_JOBS.txt");
            }
            if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
            {
                // Each Add method that has features to save creates its Client/Farm/Field folders
                // beneath this root.
                basePath = Path.Combine(_outputPath, "AgGPS", "Data");
                Directory.CreateDirectory(basePath);
            }

            // Corrigir todos campos para trabalhar por cima
            LFields = LFields.MergeRepeatedFields();
            // LFields has already been reassigned from MergeRepeatedFields, and here it may be
            // reassigned again from SplitGroupsIntoUniqueFields. The loop below iterates whatever
            // these extension methods return.
            if (groupNameOnFieldName)
            {
                LFields = LFields.SplitGroupsIntoUniqueFields();
            }
            
            for (var i = 0; i < LFields.Count; i++)
            {
                FieldData.Field field = LFields[i];
                // Reset for each field, so a reference point from the previous field does not
                // carry over into this field's .pos name.
                _ptoRef = new Coordinate();//reset coordinates

                CLIENT = field.ClientName;
                FARM = field.FarmName;
                FIELD = field.FieldName;

                // A field with a missing client, farm or field name is skipped completely, because
                // those three names form both the summary keys and the shapefile folder path.
                if (string.IsNullOrEmpty(CLIENT) || string.IsNullOrEmpty(FARM) || string.IsNullOrEmpty(FIELD))
                {
                    continue;
                }

                bool hasCurve = false;
                bool hasEB = false;
                bool hasIB = false;
                bool hasAB = false;
                bool hasAC = false;
                bool hasFlag = false;

                if (field.Adaptives?.Count > 0) { hasCurve = true; }
                if (field.ABLines?.Count > 0) { hasAB = true; }
                if (field.ABCurves?.Count > 0) { hasAC = true; }
                if (field.Flags?.Count > 0) { hasFlag = true; }
                List<FieldData.Headland> LHEx = new List<FieldData.Headland>();
                List<FieldData.Headland> LHIn = new List<FieldData.Headland>();

                // Headlands are collected only when the matching kind of boundary exists. Internal
                // headlands are passed only to AddExternalBoundary, which runs only when there are
                // external boundaries. So they reach the output only for fields that have both
                // kinds of boundary.
                List<FieldData.Boundary> LBEx = field.Boundaries?.Where(x => x.Type == FieldData.Boundary.BoundaryType.External).ToList();
                if (LBEx?.Count > 0)
                {
                    hasEB = true;
                    LHEx = field.Headlands?.Where(x => x.Type == FieldData.Boundary.BoundaryType.External).ToList();
                }
                List<FieldData.Boundary> LBIn = field.Boundaries?.Where(x => x.Type == FieldData.Boundary.BoundaryType.Internal).ToList();
                if (LBIn?.Count > 0)
                {
                    hasIB = true;
                    LHIn = field.Headlands?.Where(x => x.Type == FieldData.Boundary.BoundaryType.Internal).ToList();
                }

                //Tratar caso tenha jobs diferentes (nasce mais de um client)
                if (!JobNamesFolders || LJobNames.Count == 0)
                {
                    // Plain path, taken when job mode is off or the job file gave no names. Each
                    // Add method runs once with the requested format, filling the summary field
                    // and/or the shapefile folder.
                    Field trimbleField;

                    if (!farmNameOnFieldName)
                    {
                        trimbleField = CFFSetup(CLIENT, FARM, FIELD);
                    }
                    else
                    {
                        // Example: farm "Alta" with field "T1" becomes the summary field name
                        // "Alta_T1". The shapefile folders still use the unchanged FIELD value.
                        trimbleField = CFFSetup(CLIENT, FARM, FARM + "_" + FIELD);
                    }

                    // Each Add method soft-deletes on trimbleField only the kinds it is about to
                    // add, so re-exporting a field replaces those items and leaves other kinds
                    // alone.
                    if (hasAC || hasAB)
                    {
                        AddABTracks(trimbleField, field.ABCurves, field.ABLines);
                    }
                    if (hasEB)
                    {
                        AddExternalBoundary(trimbleField, LBEx, LHEx, LHIn);
                    }
                    if (hasIB)
                    {
                        AddInternalBoundary(trimbleField, LBIn);
                    }
                    if (hasCurve)
                    {
                        AddAdaptiveCurve(trimbleField, field.Adaptives);
                    }
                    if (hasFlag)
                    {
                        AddFlags(trimbleField, field.Flags);
                    }
                }
                else
                {
                    // Job path: one summary field per job name, each filled in two passes. The
                    // format, client and field values are saved so they can be restored at the end
                    // of every job.
                    var fullOutputFormat = _outputFormat;
                    var backCLIENT = CLIENT;
                    var backFIELD = FIELD;

                    for (var j = 0; j < LJobNames.Count; j++)
                    {
                        var jobName = LJobNames[j];
                        Field trimbleField;
                        if (!farmNameOnFieldName)
                        {
                            // Example: field "T1" with job "Plantio" becomes summary field
                            // "T1_Plantio". With farmNameOnFieldName and farm "Alta" it becomes
                            // "Alta_T1_Plantio".
                            trimbleField = CFFSetup(CLIENT, FARM, FIELD + "_" + jobName);
                        }
                        else
                        {
                            trimbleField = CFFSetup(CLIENT, FARM, FARM + "_" + FIELD + "_" + jobName);
                        }

                        // AgGPS pass. _outputFormat is forced to AgGPS so the Add methods write
                        // only shapefiles, and CLIENT gets the job suffix. The folder therefore
                        // becomes basePath/Client_Job/Farm/Field.
                        if (fullOutputFormat == TrimbleFormat.AgGPS || fullOutputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                        {
                            _outputFormat = TrimbleFormat.AgGPS;
                            CLIENT = CLIENT + "_" + jobName;

                            if (hasAC || hasAB)
                            {
                                AddABTracks(trimbleField, field.ABCurves, field.ABLines);
                            }
                            if (hasEB)
                            {
                                AddExternalBoundary(trimbleField, LBEx, LHEx, LHIn);
                            }
                            if (hasIB)
                            {
                                AddInternalBoundary(trimbleField, LBIn);
                            }
                            if (hasCurve)
                            {
                                AddAdaptiveCurve(trimbleField, field.Adaptives);
                            }
                            if (hasFlag)
                            {
                                AddFlags(trimbleField, field.Flags);
                            }
                        }
                        if (fullOutputFormat == TrimbleFormat.AgData || fullOutputFormat == TrimbleFormat.Both)//lê se deve ser salvo no AgData também
                        {
                            // AgData pass on the same trimbleField; here the Add methods build
                            // only summary items. CLIENT may still carry the job suffix from the
                            // AgGPS pass, but no shapefile is saved in this mode, so the folder
                            // name is not used.
                            _outputFormat=TrimbleFormat.AgData;
                            if (hasAC || hasAB)
                            {
                                AddABTracks(trimbleField, field.ABCurves, field.ABLines);
                            }
                            if (hasEB)
                            {
                                AddExternalBoundary(trimbleField, LBEx, LHEx, LHIn);
                            }
                            if (hasIB)
                            {
                                AddInternalBoundary(trimbleField, LBIn);
                            }
                            if (hasCurve)
                            {
                                AddAdaptiveCurve(trimbleField, field.Adaptives);
                            }
                            if (hasFlag)
                            {
                                AddFlags(trimbleField, field.Flags);
                            }
                        }

                        // Restoring here lets the next job start from the original client name
                        // instead of stacking suffixes, and leaves _outputFormat as requested for
                        // the next field.
                        _outputFormat = fullOutputFormat;
                        CLIENT = backCLIENT;
                        FIELD = backFIELD;
                    }
                }
            }

            // Only the AgData write is guarded here. Failures inside the Add methods were already
            // caught and stored in _exception, so they do not change the value returned below.
            try
            {
                if (outputFormat == TrimbleFormat.AgData || outputFormat == TrimbleFormat.Both)//Escreve AgData
                {
                    // Tests the outputFormat parameter, not _outputFormat, so the temporary
                    // switches made in the job branch cannot affect this decision.
                    TMX_writer.WriteFiles(summaryW, _outputPath);
                }
            }
            catch (Exception ex) { _exception = ex; summaryW.Dispose(); return false; }

            // Reached after a successful write, or when only AgGPS was requested. The summary is
            // disposed on both this path and the failure path above.
            summaryW.Dispose();
            return true;
        }

        /// <summary>
        /// Refills LJobNames from the jobs file. The list is cleared first, so a call in non-job
        /// mode or with no file leaves it empty, and Export_Trimble then takes the plain path.
        /// </summary>
        internal void LoadJobsFile(string fileName = "TRIMBLE_JOBS.txt")
        {
            LJobNames.Clear();
            if (_jobNamesFolders == false) {  return;  }

            // Always true, because the list was just cleared above.
            if (LJobNames.Count == 0)
            {
                string FilePath = "";

                // The first of the two fixed config folders that contains the file is used. If
                // neither has it, no jobs are loaded.
                if (File.Exists(Path.Combine(@"C:\Teltano\AgroCAD\Config", fileName)))
                {
                    FilePath = @"C:\Teltano\AgroCAD\Config";
                }
                else if (File.Exists(Path.Combine(@"C:\Teltano\AgEngine\Config", fileName)))
                {
                    FilePath = @"C:\Teltano\AgEngine\Config";
                }
                else
                {
                    // Não foi seted o caminho
                    return;
                }

                string fullPathFile = Path.Combine(FilePath, fileName);
                if (!File.Exists(fullPathFile))
                {
                    return;
                }//Não há arquivo de jobs

                // Read with the platform's default encoding. Each line loses its file-name-invalid
                // characters because job names become parts of field and folder names; lines that
                // end up empty are dropped.
                var jobNames = File.ReadAllLines(fullPathFile, Encoding.Default);
                if (jobNames.Length > 0)
                {
                    foreach (var t in jobNames)
                    {
                        var jobName = RemoveInvalidChars(t);
                        if (!string.IsNullOrEmpty(jobName))
                        {
                            LJobNames.Add(jobName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates one subfolder under dir for each job name. If no jobs are loaded, it picks the
        /// config folder from the executing assembly's location rather than from whether the file
        /// exists. It stores the raw lines and removes invalid characters only when it builds the
        /// folder names.
        /// </summary>
        internal void CreateJobFolders(string dir)
        {
            if (_jobNamesFolders == false) {  return;  }
            if (LJobNames.Count == 0)
            {
                string FilePath = "";

                string execonfig = Assembly.GetExecutingAssembly().Location;
                // The prefix test ignores case, so any casing of the install path matches.
                if (execonfig.StartsWith(@"C:\Teltano\AgroCAD", StringComparison.OrdinalIgnoreCase))
                {
                    FilePath = @"C:\Teltano\AgroCAD\Config";
                }
                else if (execonfig.StartsWith(@"C:\Teltano\AgEngine", StringComparison.OrdinalIgnoreCase))
                {
                    FilePath = @"C:\Teltano\AgEngine\Config";
                }
                else
                {
                    // Não foi seted o caminho
                    return;
                }

                string fullPathFile = Path.Combine(FilePath, "TRIMBLE_JOBS.txt");
                if (!File.Exists(fullPathFile))
                {
                    return;
                }//Não há arquivo de jobs

                string[] jobs = File.ReadAllLines(fullPathFile, Encoding.Default);
                if (jobs.Length > 0)
                {
                    LJobNames = jobs.ToList();
                }
            }

            // Names that become empty after cleaning are skipped. Directory.CreateDirectory does
            // nothing for folders that already exist, so repeated calls are harmless.
            foreach (var jobName in LJobNames)
            {
                string jobN = RemoveInvalidChars(jobName);
                if (!string.IsNullOrEmpty(jobN))
                {
                    var path = Path.Combine(dir, jobN);
                    Directory.CreateDirectory(path);
                }
            }
        }

        /// <summary>
        /// Splitting on every invalid file-name character and joining the pieces removes those
        /// characters. Example: "Job:1/A" becomes "Job1A". A null argument throws.
        /// </summary>
        public string RemoveInvalidChars(string filename)
        {
            return string.Concat(filename.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Ensures an empty marker file named after the reference point and an Executado subfolder.
        /// </summary>
        internal void PosFile(string dir, Coordinate pto)
        {
            // Invariant culture keeps the decimal separator a dot. Example: X -47.12345 and Y
            // -15.5 give "-47.12345E-15.50000N600H.pos".
            var posPath = Path.Combine(dir, (pto.X.ToString("F5", CultureInfo.InvariantCulture) + 'E' + pto.Y.ToString("F5", CultureInfo.InvariantCulture) + "N600H.pos"));

            // The marker is created only when the folder has no file ending in "pos" yet. The
            // first Add method that saves into a folder decides the name, and later calls with
            // other points add nothing.
            if (Directory.GetFiles(dir, "*pos", SearchOption.TopDirectoryOnly).Length == 0)
            {
                if (!File.Exists(posPath))
                {
                    // Opening and disposing the writer is enough to create a zero-length file.
                    using (StreamWriter posWriter = new StreamWriter(posPath)) { /*new File*/}
                }
            }

            Directory.CreateDirectory(Path.Combine(dir, "Executado"));
        }

        /// <summary>
        /// Exports adaptive curves as LineFeature.shp rows and/or TrailRecording landmarks on the
        /// field. Curves are grouped by Group in key order, and each group shares one Id and a name
        /// derived from the group.
        /// </summary>
        internal void AddAdaptiveCurve(Field field, List<AdaptiveCurve> lines)
        {
            try
            {
                // Old trail landmarks are only flagged as deleted, so the new ones are added
                // beside them in the same collection.
                DeleteLandmarksFromGivenField(field, LandmarkType.TrailRecording);//Delete previous Curves

                #region Declarações
                int curvId = 0;
                LCurvesNames = new List<string>();

                //Declaração de tipos
                FeatureSet outputs = new FeatureSet(FeatureType.Line);

                //DataTables para salvar como shapefile
                if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                {
                    // Columns are defined only in the shapefile modes, the same condition under
                    // which features are added below.
                    outputs.CoordinateType = CoordinateType.Regular;

                    outputs.DataTable.Columns.Add(new DataColumn("Id", typeof(Int32)));
                    outputs.DataTable.Columns.Add(new DataColumn("Name", typeof(System.String)));
                    outputs.DataTable.Columns.Add(new DataColumn("Length", typeof(double)));
                    outputs.DataTable.Columns.Add(new DataColumn("Dist1", typeof(double)));
                    outputs.DataTable.Columns.Add(new DataColumn("Dist2", typeof(double)));
                }
                #endregion Declarações

                #region Atributos da Curva
                int Linhaatual = _id_Adapt;
                #endregion
                // Example with the default _id_Adapt: groups "02", "00" and "01" are processed as
                // "00", "01", "02" and get Ids 1517, 1527 and 1537 from the step of 10 at the end
                // of each group.
                List<IGrouping<string, AdaptiveCurve>> ListGroup = lines.GroupBy(x => x.Group).OrderBy(x => x.Key).ToList();
                
                for (var ii = 0; ii < ListGroup.Count; ii++)
                {
                    var group = ListGroup[ii];
                    var GroupName = group.Key;//we only know how to use the most common name on the group -- others like group, first name, etc aren't saved
                    List<AdaptiveCurve> GroupLines = group.ToList();
                    // The group name is the most frequent curve name in the group, or "Multi" when
                    // none is found.
                    string commonName = GroupLines.FindMostCommonName();
                    if (string.IsNullOrEmpty(commonName)) { commonName = "Multi"; }
                    
                    bool newName = false;
                    if (!LCurvesNames.Contains(commonName))
                    {
                        newName = true;
                        LCurvesNames.Add(commonName);
                    }

                    // A name already used by an earlier group gets the group key appended, but
                    // only when there are several groups and the group is not "00". Example:
                    // groups "01" and "02" both named "Row" give "Row" and "Row 02". The list
                    // still records only "Row".
                    if (ListGroup.Count > 1 && GroupName != "00" && !newName)//GroupName=="00" means no group
                    {
                        commonName= commonName + ' ' + GroupName;
                    }

                    for (var j = 0; j < GroupLines.Count; j++)
                    {
                        var adCurve = GroupLines[j];
                        // Curves with fewer than two points are skipped before curvId advances, so
                        // landmark keys stay consecutive across the exported curves.
                        if (adCurve.Points.Count < 2) {  continue; }
                        if (double.IsNaN(_ptoRef.X)) { _ptoRef = adCurve.Points[0].ToCoordinate(); }
                        // With useNewVersionName set, every exported curve is named
                        // defaultCurveName, overriding the name worked out above. The Id still
                        // changes per group.
                        if (useNewVersionName) { commonName = defaultCurveName; }

                        // A stored Length of zero is treated as unknown and recomputed from the
                        // points.
                        double totallen = adCurve.Length;
                        if (adCurve.Length == 0) { totallen = adCurve.Points.Length(); }
                        List<FieldData.Point> points = null;
                        if (_ipts)
                        {
                            points = adCurve.Points.Espacamento_Minimo(15);
                        }
                        else
                        {
                            points = adCurve.Points;
                        }
                        #region Criando features

                        if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                        {
                            var outLine = outputs.AddFeature(new LineString(points.ToCoordinate()));
                            outLine.DataRow["Id"] = Linhaatual;
                            outLine.DataRow["Name"] = commonName;
                            outLine.DataRow["Length"] = totallen;
                            outLine.DataRow["Dist1"] = 0;
                            outLine.DataRow["Dist2"] = 0;
                        }

                        if (_outputFormat == TrimbleFormat.AgData || _outputFormat == TrimbleFormat.Both)//Salva AgData
                        {
                            Line trimbleLine = new Line();
                            foreach (var p in points)
                            {
                                trimbleLine.Add(new Point(p.X, p.Y));
                            }
                                
                            // Landmark keys are "Multi" plus a counter over the whole call
                            // (Multi0, Multi1, ...); the displayed name comes from commonName.
                            var trail = new Landmark("Multi" + curvId.ToString());
                            trail.SetDefaultValues();
                            trail.Name = commonName;
                            trail.Geometry = trimbleLine;
                            trail.Type = LandmarkType.TrailRecording;
                            trail.UpdatedUTC = DateTime.UtcNow;
                            field.Landmarks.Add(trail);
                        }
                        curvId++;
                        #endregion
                    }

                    // The Id advances per group, not per curve, so all curves in one group share
                    // an Id.
                    Linhaatual += 10;
                }

                #region Criar e salvar Curvas

                // Only the shapefile modes add features, so an AgData-only call writes no file.
                // SaveAs with true overwrites any LineFeature.shp in the folder. The layer is
                // tagged as WGS 1984 geographic, with X as longitude and Y as latitude, matching
                // the flag attributes.
                if (outputs.Features.Count>0)
                {
                    //Define Projeção padrão WGS84
                    outputs.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                    
                    //Save
                    var dirLinha = Path.Combine(basePath, CLIENT, FARM, FIELD);
                    Directory.CreateDirectory(dirLinha);
                    outputs.SaveAs(Path.Combine(dirLinha, "LineFeature.shp"), true);
                    PosFile(dirLinha, _ptoRef);
                }
                #endregion Gerando e Salvando Feature
            }
            catch (Exception ex)
            {
                // Any failure ends the method and is only recorded. The shapefile is then not
                // saved, while landmarks already added stay on the field.
                _exception = ex;
            }
        }

        /// <summary>
        /// Same steps as AddAdaptiveCurve, except that the group-derived name is kept rather than
        /// replaced by defaultCurveName.
        /// </summary>
        internal void AddAdaptiveCurve_Old(Field field, List<FieldData.AdaptiveCurve> lines)
        {
            try
            {
                DeleteLandmarksFromGivenField(field, LandmarkType.TrailRecording);//Delete previous Curves

                #region Declarações
                int curvId = 0;
                LCurvesNames = new List<string>();

                //Declaração de tipos
                FeatureSet outputs = new FeatureSet(FeatureType.Line);

                //DataTables para salvar como shapefile
                if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                {
                    outputs.CoordinateType = CoordinateType.Regular;

                    outputs.DataTable.Columns.Add(new DataColumn("Id", typeof(Int32)));
                    outputs.DataTable.Columns.Add(new DataColumn("Name", typeof(System.String)));
                    outputs.DataTable.Columns.Add(new DataColumn("Length", typeof(double)));
                    outputs.DataTable.Columns.Add(new DataColumn("Dist1", typeof(double)));
                    outputs.DataTable.Columns.Add(new DataColumn("Dist2", typeof(double)));
                }
                #endregion Declarações

                #region Atributos da Curva
                int Linhaatual = _id_Adapt;
                #endregion

                List<IGrouping<string, AdaptiveCurve>> ListGroup = lines.GroupBy(x => x.Group).OrderBy(x => x.Key).ToList();

                for (var ii = 0; ii < ListGroup.Count; ii++)
                {
                    var group = ListGroup[ii];
                    var GroupName = group.Key;//we only know how to use the most common name on the group -- others like group, first name, etc aren't saved
                    List<AdaptiveCurve> GroupLines = group.ToList();
                    string commonName = GroupLines.FindMostCommonName();
                    if (string.IsNullOrEmpty(commonName)) { commonName = "Multi"; }
                    
                    bool newName = false;
                    if (!LCurvesNames.Contains(commonName))
                    {
                        newName = true;
                        LCurvesNames.Add(commonName);
                    }

                    if (ListGroup.Count>1 && GroupName != "00" && !newName)//GroupName=="00" means no group
                    {
                        // Example: a second group "02" whose most common name "Row" was already
                        // used becomes "Row 02".
                        commonName= commonName + ' ' + GroupName;
                    }

                    for (var j = 0; j < GroupLines.Count; j++)
                    {
                        var adCurve = GroupLines[j];
                        if (adCurve.Points.Count < 2) {  continue; }
                        
                        if (double.IsNaN(_ptoRef.X)) { _ptoRef = adCurve.Points[0].ToCoordinate(); }
                        
                        double totallen = adCurve.Length;
                        if (adCurve.Length == 0) { totallen = adCurve.Points.Length(); }

                        List<FieldData.Point> points = null;
                        if (_ipts)
                        {
                            points = adCurve.Points.Espacamento_Minimo(15);
                        }
                        else
                        {
                            points = adCurve.Points;
                        }
                        #region Criando features

                        if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                        {
                            var outLine = outputs.AddFeature(new LineString(points.ToCoordinate()));
                            outLine.DataRow["Id"] = Linhaatual;
                            // Here the Name column carries the group-derived name, so curves in
                            // one group share both Id and name.
                            outLine.DataRow["Name"] = commonName;
                            outLine.DataRow["Length"] = totallen;
                            outLine.DataRow["Dist1"] = 0;
                            outLine.DataRow["Dist2"] = 0;
                        }

                        if (_outputFormat == TrimbleFormat.AgData || _outputFormat == TrimbleFormat.Both)//Salva AgData
                        {
                            Line trimbleLine = new Line();
                            foreach (var p in points)
                            {
                                trimbleLine.Add(new Point(p.X, p.Y));
                            }
                                
                            var trail = new Landmark("Multi" + curvId.ToString());
                            trail.SetDefaultValues();
                            trail.Name = commonName;
                            trail.Geometry = trimbleLine;
                            trail.Type = LandmarkType.TrailRecording;
                            trail.UpdatedUTC = DateTime.UtcNow;
                            field.Landmarks.Add(trail);
                        }
                        curvId++;
                        #endregion
                    }

                    Linhaatual += 10;
                }

                #region Criar e salvar Curvas

                if (outputs.Features.Count>0)
                {
                    //Define Projeção padrão WGS84
                    outputs.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                    
                    //Save
                    var dirLinha = Path.Combine(basePath, CLIENT, FARM, FIELD);
                    Directory.CreateDirectory(dirLinha);
                    outputs.SaveAs(Path.Combine(dirLinha, "LineFeature.shp"), true);
                    PosFile(dirLinha, _ptoRef);
                }
                #endregion Gerando e Salvando Feature
            }
            catch (Exception ex)
            {
                _exception = ex;
            }
        }

        /// <summary>
        /// Exports AB curves and straight AB lines into one Swaths.shp and/or as guidance pattern
        /// groups on the field. Curves and lines share the abId counter, so keys run on from curves
        /// to lines: two curves give AB0 and AB1, then a line gets AB2.
        /// </summary>
        internal void AddABTracks(Field field, List<ABCurve> LABCurves, List<ABLine> LABLines)
        {
            int abId = 0;
            #region Criar e salvar AB Points
            // Both sections add to this one feature set, so a single file holds curves and lines.
            IFeatureSet outputs_AB = new FeatureSet(FeatureType.Line);

            //DataTables para salvar como shapefile
            if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
            {
                outputs_AB.CoordinateType = CoordinateType.Regular;

                outputs_AB.DataTable.Columns.Add(new DataColumn("Id", typeof(Int32)));
                outputs_AB.DataTable.Columns.Add(new DataColumn("Name", typeof(System.String)));
                outputs_AB.DataTable.Columns.Add(new DataColumn("Length", typeof(double)));
                outputs_AB.DataTable.Columns.Add(new DataColumn("Dist1", typeof(double)));
                outputs_AB.DataTable.Columns.Add(new DataColumn("Dist2", typeof(double)));
            }
            #endregion Criar e salvar AB Points
            
            #region Criar e salvar AB Curve
            if (LABCurves?.Count > 0)
            {
                
                try
                {
                    // Old curve patterns are soft-deleted only when new curves are supplied, so
                    // passing lines alone keeps the existing curves.
                    DeleteABsFromGivenField(field, typeof(Trimble.Ag.FarmModel.Guidance.Curve));//Delete previous ABCurves

                    #region Declarações
                    LCurvesNames = new List<string>();

                    #endregion Declarações

                    for (int j = 0, l = LABCurves?.Count ?? 0; j < l; j++)
                    {
                        var abCurve = LABCurves[j];
                        if (abCurve.Points.Count < 2) { continue; }
                        
                        if (double.IsNaN(_ptoRef.X)) { _ptoRef = abCurve.Points[0].ToCoordinate(); }
                        
                        string abName = abCurve.Name;
                        if (string.IsNullOrEmpty(abName)) { abName = "AB Curve"; }

                        if (!LCurvesNames.Contains(abName))
                        {
                            LCurvesNames.Add(abName);
                        }
                        else
                        {
                            // Counts every used name that starts with the base name and appends
                            // that count plus one. Example: three unnamed curves give "AB Curve",
                            // "AB Curve 2" and "AB Curve 3". Other names sharing the prefix, such
                            // as "AB Curve East", also raise the count.
                            int howMuchNames = LCurvesNames.FindAll(x => x.StartsWith(abName)).Count;
                            abName = abName + " " + (howMuchNames + 1).ToString();
                            LCurvesNames.Add(abName);
                        }

                        double totallen = abCurve.Length;
                        if (abCurve.Length == 0) { totallen = abCurve.Points.Length(); }

                        // In ipts mode the points come from Espacamento_Minimo(15); otherwise the
                        // curve's own list is used as is.
                        var points = new List<FieldData.Point>();
                        if (_ipts)
                        {
                            points = abCurve.Points.Espacamento_Minimo(15);
                        }
                        else
                        {
                            points = abCurve.Points;
                        }
                        
                        #region Criando features

                        if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                        {
                            var outLine = outputs_AB.AddFeature(new LineString(points.ToCoordinate()));
                            // All curve rows share the Id _id_CAB; only the Name column tells them
                            // apart.
                            outLine.DataRow["Id"] = _id_CAB;
                            outLine.DataRow["Name"] = abName;
                            outLine.DataRow["Length"] = totallen;
                            outLine.DataRow["Dist1"] = 0;
                            outLine.DataRow["Dist2"] = 0;
                        }

                        if (_outputFormat == TrimbleFormat.AgData || _outputFormat == TrimbleFormat.Both)//Salva AgData
                        {
                            var curve = new Curve("AB" + abId.ToString());
                            curve.SetDefaultValues();
                            curve.Name = abName;
                            curve.UpdatedUTC = DateTime.UtcNow;
                            foreach (var pt in points)
                            {
                                curve.Points.Add(new Point(pt.X, pt.Y));
                            }
                            
                            // Each curve gets its own pattern group with the same key and name,
                            // added to field.GuidanceGroups.
                            var patternGroup = new PatternGroup("AB" + abId.ToString(), null);
                            patternGroup.Name = abName;
                            patternGroup.Patterns.Add(curve);
                            patternGroup.UpdatedUTC = DateTime.UtcNow;
                            field.GuidanceGroups.Add(patternGroup);
                        }
                        abId++;
                        #endregion
                    }

                    field.UpdatedUTC = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    // A failure in the curve section is recorded and the line section still runs.
                    // Rows already added stay in outputs_AB and are saved at the end.
                    _exception = ex;
                }
            }
            #endregion Criar e salvar AB Curves

            #region Criar e salvar Linha AB Reta
            if (LABLines?.Count > 0)
            {
                try
                {
                    // Only earlier ABLine patterns are soft-deleted, and only when new lines are
                    // supplied.
                    DeleteABsFromGivenField(field, typeof(Trimble.Ag.FarmModel.Guidance.ABLine));//Delete previous ABLines

                    #region Declarações
                    // The name list restarts, so a line may reuse a name already given to a curve.
                    LCurvesNames = new List<string>();

                    #endregion Declarações

                    for (int j = 0, l = LABLines?.Count ?? 0; j < l; j++)
                    {
                        var abLine = LABLines[j];

                        // Lines get no point-count check: A supplies the reference point, and A
                        // with B form the two-point shapefile line.
                        if (double.IsNaN(_ptoRef.X)) { _ptoRef = abLine.A.ToCoordinate(); }
                        
                        string abName = abLine.Name;
                        if (string.IsNullOrEmpty(abName)) { abName = "AB Line"; }

                        if (!LCurvesNames.Contains(abName))
                        {
                            LCurvesNames.Add(abName);
                        }
                        else
                        {
                            int howMuchNames = LCurvesNames.FindAll(x => x.StartsWith(abName)).Count;
                            abName = abName + " " + (howMuchNames + 1).ToString();
                            LCurvesNames.Add(abName);
                        }

                        double totallen = abLine.Length;
                        // A zero Length falls back to the distance from A to B.
                        if (abLine.Length == 0) { totallen = PointExtension.Distance(abLine.A, abLine.B); }
                        
                        #region Criando features

                        if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                        {
                            var outLine = outputs_AB.AddFeature(new LineString(new List<FieldData.Point>() { abLine.A, abLine.B }.ToCoordinate()));
                            outLine.DataRow["Id"] = _id_LAB;
                            outLine.DataRow["Name"] = abName;
                            outLine.DataRow["Length"] = totallen;
                            outLine.DataRow["Dist1"] = 0;
                            outLine.DataRow["Dist2"] = 0;
                        }

                        if (_outputFormat == TrimbleFormat.AgData || _outputFormat == TrimbleFormat.Both)//Salva AgData
                        {
                            var ab = new Trimble.Ag.FarmModel.Guidance.ABLine("AB" + abId.ToString());
                            ab.SetDefaultValues();
                            ab.Name = abName;
                            ab.UpdatedUTC = DateTime.UtcNow;
                            ab.A = new Point(abLine.A.X, abLine.A.Y);
                            ab.B = new Point(abLine.B.X, abLine.B.Y);
                            
                            var patternGroup = new PatternGroup("AB" + abId.ToString(), null);
                            patternGroup.Name = abName;
                            patternGroup.Patterns.Add(ab);
                            patternGroup.UpdatedUTC = DateTime.UtcNow;
                            field.GuidanceGroups.Add(patternGroup);
                        }
                        abId++;
                        #endregion
                    }

                    field.UpdatedUTC = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    _exception = ex;
                }
            }
            #endregion Criar e salvar Linha AB reta
            
            #region Salva Arquivos de Lihna AB Curva

            // Saved once after both sections. With no features (AgData-only mode, or no usable
            // input) nothing is written.
            if (outputs_AB.Features.Count > 0)
            {
                //Define Projeção padrão WGS84
                outputs_AB.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                
                //sava
                var dirLinha = Path.Combine(basePath, CLIENT, FARM, FIELD);
                Directory.CreateDirectory(dirLinha);
                outputs_AB.SaveAs(Path.Combine(dirLinha, "Swaths.shp"), true);
                PosFile(dirLinha, _ptoRef);
            }
            #endregion Salvar Linha AB Curva
        }

        /// <summary>
        /// Exports external boundaries plus external and internal headlands as polygons. All of
        /// them go to one Boundary.shp with the same Id, and as Boundary landmarks whose polygons
        /// together also become the field's Boundary multipolygon.
        /// </summary>
        internal void AddExternalBoundary(Field field, List<FieldData.Boundary> LBndExt, List<FieldData.Headland> LHeadExt, List<FieldData.Headland> LHeadInt)
        {
            FeatureSet share_extBound = null;
            try
            {
                #region Deleta VALUES anteriores
                DeleteLandmarksFromGivenField(field, LandmarkType.Boundary);//Delete previous Boundaries
                // The field outline is cleared before it is rebuilt. If no polygon is added below,
                // as in AgGPS-only mode, it stays cleared.
                field.Boundary?.Clear();

                #region Declarações
                //Declaração de tipos
                share_extBound = new FeatureSet(FeatureType.Polygon);

                //DataTables para salvar como shapefile
                if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                {
                    share_extBound.CoordinateType = CoordinateType.Regular;

                    share_extBound.DataTable.Columns.Add(new DataColumn("Id", typeof(Int32)));
                    share_extBound.DataTable.Columns.Add(new DataColumn("Name", typeof(System.String)));
                    share_extBound.DataTable.Columns.Add(new DataColumn("Area", typeof(double)));
                    share_extBound.DataTable.Columns.Add(new DataColumn("Dist1", typeof(double)));
                    share_extBound.DataTable.Columns.Add(new DataColumn("Dist2", typeof(double)));
                }
                #endregion Declarações
                MultiPolygon mp_Shape = new MultiPolygon();
                #endregion ATRIBUTOS

                #region Criando e Salvando Boundaries
                #region 9 - Criar ExternalBoundary
                
                #region 9.1 - Criar External Boundary
                int bextid = 0;
                for (int j = 0, l = LBndExt?.Count ?? 0; j < l; j++)
                {
                    var bExt = LBndExt[j];
                    // Points[0] needs a non-empty point list. An empty list throws, and the catch
                    // at the end then skips the remaining polygons and the save.
                    if (double.IsNaN(_ptoRef.X)) { _ptoRef = bExt.Points[0].ToCoordinate(); }
                    bextid++;
                    // Default names count from 1 within each section ("EXT. BOUNDARY 1", "EXT.
                    // BOUNDARY 2"); a non-empty Name replaces the default.
                    string bndName = "EXT. BOUNDARY " + bextid.ToString();
                    string PerimName = bExt.Name;
                    if (!string.IsNullOrEmpty(PerimName)) { bndName = PerimName; }
                    double totArea = bExt.Area;
                    // A zero Area is recomputed from the points. The headland rows below always
                    // write Area 0.
                    if (totArea == 0) { totArea = bExt.Points.Area(); }

                    #region Criando shapefile

                    if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                    {
                        var extBnd = share_extBound.AddFeature(new DotSpatial.Topology.Polygon(bExt.Points.ToCoordinate()));
                        extBnd.DataRow["Id"] = _id_Lim_Ext;
                        extBnd.DataRow["Name"] = bndName;
                        extBnd.DataRow["Area"] = totArea;
                        extBnd.DataRow["Dist1"] = 0;
                        extBnd.DataRow["Dist2"] = 0;
                    }

                    if (_outputFormat == TrimbleFormat.AgData || _outputFormat == TrimbleFormat.Both)//Salva AgData
                    {
                        List<Point> l_AgriPt = new List<Point>();
                        foreach (var pt in bExt.Points)
                        {
                            l_AgriPt.Add(new Point(pt.X, pt.Y));
                        }
                        var agriline = new Line(l_AgriPt);
                        var agripg = new Polygon();
                        agripg.Add(agriline);
                        mp_Shape.Add(agripg);

                        // The landmark key is the name plus the counter. Example: "EXT. BOUNDARY
                        // 11" for the first unnamed boundary, or "North2" for a second boundary
                        // named North.
                        var lmark = new Landmark(bndName + bextid.ToString());
                        lmark.SetDefaultValues();
                        lmark.Name = bndName;
                        lmark.Geometry = agripg;
                        lmark.Type = LandmarkType.Boundary;
                        lmark.UpdatedUTC = DateTime.UtcNow;
                        field.Landmarks.Add(lmark);
                    }
                    #endregion Criando shapefile
                }
                #endregion FIM Criar External Boundary

                #region 9.2 - Criar External Headland
                // The counter restarts, so headland names and keys count from 1 independently of
                // the boundaries.
                bextid = 0;
                for (int j = 0, l = LHeadExt?.Count ?? 0; j < l; j++)
                {
                    var hExt = LHeadExt[j];
                    if (double.IsNaN(_ptoRef.X)) { _ptoRef = hExt.Points[0].ToCoordinate(); }
                    bextid++;
                    string bndName = "EXT. HEADLAND " + bextid.ToString();
                    string PerimName = hExt.Name;
                    if (!string.IsNullOrEmpty(PerimName)) { bndName = PerimName; }
                    double totArea = 0;

                    #region Criando shapefile

                    if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                    {
                        var extBnd = share_extBound.AddFeature(new DotSpatial.Topology.Polygon(hExt.Points.ToCoordinate()));
                        // Headland rows use the same Id as the external boundary; only the Name
                        // column distinguishes them.
                        extBnd.DataRow["Id"] = _id_Lim_Ext;
                        extBnd.DataRow["Name"] = bndName;
                        extBnd.DataRow["Area"] = totArea;
                        extBnd.DataRow["Dist1"] = 0;
                        extBnd.DataRow["Dist2"] = 0;
                    }

                    if (_outputFormat == TrimbleFormat.AgData || _outputFormat == TrimbleFormat.Both)//Salva AgData
                    {
                        List<Point> l_AgriPt = new List<Point>();
                        foreach (var pt in hExt.Points)
                        {
                            l_AgriPt.Add(new Point(pt.X, pt.Y));
                        }
                        var agriline = new Line(l_AgriPt);
                        var agripg = new Polygon();
                        agripg.Add(agriline);
                        // Headland polygons go into the same multipolygon, so they become part of
                        // field.Boundary together with the boundaries.
                        mp_Shape.Add(agripg);

                        var lmark = new Landmark(bndName + bextid.ToString());
                        lmark.SetDefaultValues();
                        lmark.Name = bndName;
                        lmark.Geometry = agripg;
                        lmark.Type = LandmarkType.Boundary;
                        lmark.UpdatedUTC = DateTime.UtcNow;
                        field.Landmarks.Add(lmark);
                    }
                    #endregion Criando shapefile
                }
                #endregion FIM Criar External Headland

                #region 9.3 - Criar Internal Headland
                // Internal headlands are handled like the external ones; only the default name
                // prefix differs.
                bextid = 0;
                for (int j = 0, l = LHeadInt?.Count ?? 0; j < l; j++)
                {
                    var hInt = LHeadInt[j];
                    if (double.IsNaN(_ptoRef.X)) { _ptoRef = hInt.Points[0].ToCoordinate(); }
                    bextid++;
                    string bndName = "INT. HEADLAND " + bextid.ToString();
                    string PerimName = hInt.Name;
                    if (!string.IsNullOrEmpty(PerimName)) { bndName = PerimName; }
                    double totArea = 0;

                    #region Criando shapefile

                    if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                    {
                        var extBnd = share_extBound.AddFeature(new DotSpatial.Topology.Polygon(hInt.Points.ToCoordinate()));
                        extBnd.DataRow["Id"] = _id_Lim_Ext;
                        extBnd.DataRow["Name"] = bndName;
                        extBnd.DataRow["Area"] = totArea;
                        extBnd.DataRow["Dist1"] = 0;
                        extBnd.DataRow["Dist2"] = 0;
                    }

                    if (_outputFormat == TrimbleFormat.AgData || _outputFormat == TrimbleFormat.Both)//Salva AgData
                    {
                        List<Point> l_AgriPt = new List<Point>();
                        foreach (var pt in hInt.Points)
                        {
                            l_AgriPt.Add(new Point(pt.X, pt.Y));
                        }
                        var agriline = new Line(l_AgriPt);
                        var agripg = new Polygon();
                        agripg.Add(agriline);
                        mp_Shape.Add(agripg);

                        var lmark = new Landmark(bndName + bextid.ToString());
                        lmark.SetDefaultValues();
                        lmark.Name = bndName;
                        lmark.Geometry = agripg;
                        lmark.Type = LandmarkType.Boundary;
                        lmark.UpdatedUTC = DateTime.UtcNow;
                        field.Landmarks.Add(lmark);
                    }
                    #endregion Criando shapefile
                }
                #endregion FIM Criar Internal Headland

                #region 9.4 - Criar do ListPolygon
                // Only the AgData and Both modes add polygons, so only they replace the field
                // outline and its timestamps.
                if (mp_Shape.Count > 0)
                {
                    field.Boundary = mp_Shape;//the polygon here has no inner boundaries 
                    field.BoundaryUpdatedUTC = DateTime.UtcNow;
                    field.UpdatedUTC = DateTime.UtcNow;
                }
                #endregion

                #region 9.5 - Salvando
                if (share_extBound.Features.Count > 0)
                {
                    share_extBound.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                    
                    var dirBnd = Path.Combine(basePath, CLIENT, FARM, FIELD);
                    Directory.CreateDirectory(dirBnd);
                    // Overwrites Boundary.shp in the field folder, then makes sure the .pos marker
                    // and Executado folder exist.
                    share_extBound.SaveAs(Path.Combine(dirBnd, "Boundary.shp"), true);
                    PosFile(dirBnd, _ptoRef);
                }
                #endregion
                
                #endregion ExternalBoundary
                #endregion FIm Criando e Salvando Boundaries
            }
            catch (Exception ex)
            {
                _exception = ex;
            }
        }

        /// <summary>
        /// Exports internal boundaries to AreaFeature.shp and as irregular-area landmarks. The
        /// Passable flag chooses both the Id and the landmark type.
        /// </summary>
        internal void AddInternalBoundary(Field field, List<FieldData.Boundary> LBndInt)
        {
            int bndId = 0;
            FeatureSet extBound_Obs = null;
            try
            {
                // Both passable and unharvestable area landmarks are soft-deleted, because an
                // incoming area may take either type.
                DeleteLandmarksFromGivenField(field, LandmarkType.IrregularAreaUnharvestable);//Delete previous Obstacles
                DeleteLandmarksFromGivenField(field, LandmarkType.IrregularAreaPassable);//Delete previous Obstacles
                #region 10 - Criar IB_Obstacles
                #region 10.1 Criando FeatureSet do Obs
                extBound_Obs = new FeatureSet(FeatureType.Polygon);

                //DataTables para salvar como shapefile
                if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                {
                    extBound_Obs.CoordinateType = CoordinateType.Regular;

                    extBound_Obs.DataTable.Columns.Add(new DataColumn("Id", typeof(Int32)));
                    extBound_Obs.DataTable.Columns.Add(new DataColumn("Name", typeof(System.String)));
                    extBound_Obs.DataTable.Columns.Add(new DataColumn("Area", typeof(double)));
                    extBound_Obs.DataTable.Columns.Add(new DataColumn("Dist1", typeof(double)));
                    extBound_Obs.DataTable.Columns.Add(new DataColumn("Dist2", typeof(double)));
                }
#endregion

                #region 10.2 - Criar Obstacles
                #region 10.2.1 - Criar Coordenadas
                int obsNumber = 0;
                for (int j = 0, l = LBndInt?.Count ?? 0; j < l; j++)
                {
                    var bInt = LBndInt[j];

                    if (double.IsNaN(_ptoRef.X)) { _ptoRef = bInt.Points[0].ToCoordinate(); }
                    // obsNumber counts from 1 for default names, while bndId counts from 0 for
                    // keys. Example: the first unnamed area is named "INT. BOUNDARY 1" with key
                    // "INT. BOUNDARY 10".
                    obsNumber++;

                    string obsName = "INT. BOUNDARY " + obsNumber.ToString();
                    string PerimName = bInt.Name;
                    if (!string.IsNullOrEmpty(PerimName)) { obsName = PerimName; }
                    double totArea = bInt.Area;
                    if (totArea == 0) { totArea = bInt.Points.Area(); }

                    #region Criando shapefile

                    if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                    {
                        var extBndObs = extBound_Obs.AddFeature(new DotSpatial.Topology.Polygon(bInt.Points.ToCoordinate()));
                        // Passable areas get _id_Lim_Int_Passable (2513 by default); all others
                        // get _id_Lim_Int_NPassable (-501 by default).
                        if (bInt.Passable)
                        {
                            extBndObs.DataRow["Id"] = _id_Lim_Int_Passable;
                        }
                        else
                        {
                            extBndObs.DataRow["Id"] = _id_Lim_Int_NPassable;
                        }
                        extBndObs.DataRow["Name"] = obsName;
                        extBndObs.DataRow["Area"] = totArea;
                        extBndObs.DataRow["Dist1"] = 0;
                        extBndObs.DataRow["Dist2"] = 0;
                    }

                    if (_outputFormat == TrimbleFormat.AgData || _outputFormat == TrimbleFormat.Both)//Salva AgData
                    {
                        // Unlike the polygons in AddExternalBoundary, these are not added to
                        // field.Boundary; they exist only as landmarks.
                        var agripg = new Polygon();
                        var agriline = new Line();
                        foreach (var pt in bInt.Points)
                        {
                            agriline.Add(new Point(pt.X, pt.Y));
                        }
                        agripg.Add(agriline);

                        var obsrt = new Landmark(obsName + bndId.ToString());
                        obsrt.SetDefaultValues();
                        obsrt.Name = obsName;
                        obsrt.Geometry = agripg;
                        if (bInt.Passable)
                        {
                            obsrt.Type = LandmarkType.IrregularAreaPassable;
                        }
                        else
                        {
                            obsrt.Type = LandmarkType.IrregularAreaUnharvestable;
                        }
                        obsrt.UpdatedUTC = DateTime.UtcNow;
                        field.Landmarks.Add(obsrt);
                    }

                    bndId++;
                    #endregion Criando shapefile
                }
                #endregion Fim Definir coordenadas ExternalBoundary
                // Set even when the list is empty or the format is AgGPS only.
                field.UpdatedUTC = DateTime.UtcNow;

                #region 10.2.2 - Salvando
                if (extBound_Obs.Features.Count > 0)
                {
                    extBound_Obs.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                    
                    var dirBnd = Path.Combine(basePath, CLIENT, FARM, FIELD);
                    Directory.CreateDirectory(dirBnd);
                    extBound_Obs.SaveAs(Path.Combine(dirBnd, "AreaFeature.shp"), true);
                    PosFile(dirBnd, _ptoRef);
                }
                #endregion
                #endregion
                #endregion
            }
            catch (Exception ex)
            {
                _exception = ex;
            }
        }

        /// <summary>
        /// Exports flags as points to PointFeature.shp and as Marker landmarks, after soft-deleting
        /// the old markers.
        /// </summary>
        internal void AddFlags(Field field, List<Teltano.FieldData.Flag> LFlags)
        {
            FeatureSet point_shpFlag = null;
            try
            {
                DeleteLandmarksFromGivenField(field, LandmarkType.Marker);//Delete previous Flags
                #region Criar Features do Flag
                #region Criar Features e Shapefile

                point_shpFlag = new FeatureSet(FeatureType.Point);

                //DataTables para salvar como shapefile
                if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                {
                    point_shpFlag.CoordinateType = CoordinateType.Regular;

                    point_shpFlag.DataTable.Columns.Add(new DataColumn("Id", typeof(Int32)));
                    point_shpFlag.DataTable.Columns.Add(new DataColumn("Name", typeof(System.String)));
                    // Latitude takes the point's Y and Longitude its X below; Height is fixed at 0
                    // and Visible at 1.
                    point_shpFlag.DataTable.Columns.Add(new DataColumn("Latitude", typeof(double)));
                    point_shpFlag.DataTable.Columns.Add(new DataColumn("Longitude", typeof(double)));
                    point_shpFlag.DataTable.Columns.Add(new DataColumn("Height", typeof(double)));
                    point_shpFlag.DataTable.Columns.Add(new DataColumn("Visible", typeof(byte)));
                }
                #endregion ATRIBUTOS

                //Gerando Arquivo do Flag		
                #region Criando e Salvando Pontos Flag

                int flagId = 0;
                for (int j = 0, l =LFlags?.Count ?? 0; j < l; j++)
                {
                    var fg = LFlags[j];
                    if (double.IsNaN(_ptoRef.X)) { _ptoRef = fg.Point.ToCoordinate(); }
                    flagId++;
                    // Unnamed flags become "Flag 1", "Flag 2", ... in list order, counting only
                    // within this call.
                    string pointName = "Flag " + flagId.ToString();
                    string flagName = fg.Name;
                    if (!string.IsNullOrEmpty(flagName)) { pointName = flagName; }

                    #region Criando shapefile

                    if (_outputFormat == TrimbleFormat.AgGPS || _outputFormat == TrimbleFormat.Both)//Onde salvar arquivos
                    {
                        var inPoint = point_shpFlag.AddFeature(new DotSpatial.Topology.Point(fg.Point.ToCoordinate()));
                        inPoint.DataRow["Id"] = _id_Flag;
                        inPoint.DataRow["Name"] = pointName;
                        inPoint.DataRow["Latitude"] = fg.Point.Y;
                        inPoint.DataRow["Longitude"] = fg.Point.X;
                        inPoint.DataRow["Height"] = 0;
                        inPoint.DataRow["Visible"] = Convert.ToByte(1);
                    }

                    if (_outputFormat == TrimbleFormat.AgData || _outputFormat == TrimbleFormat.Both)//Salva AgData
                    {
                        var ptmk = new Point(fg.Point.X, fg.Point.Y);
                        // Unlike the other landmarks, the key is the display name itself, so two
                        // flags with the same name get the same key.
                        var lmark = new Landmark(pointName);
                        lmark.SetDefaultValues();
                        lmark.Name = pointName;
                        lmark.Geometry = ptmk;
                        lmark.Type = LandmarkType.Marker;
                        lmark.UpdatedUTC = DateTime.UtcNow;
                        field.Landmarks.Add(lmark);
                    }
                    #endregion Criando shapefile
                }

                #endregion Fim Gerar Arquivo do Flag

                #region Salvando
                if (point_shpFlag.Features.Count > 0)
                {
                    point_shpFlag.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                    
                    var dirPt = Path.Combine(basePath, CLIENT, FARM, FIELD);
                    Directory.CreateDirectory(dirPt);
                    point_shpFlag.SaveAs(Path.Combine(dirPt, "PointFeature.shp"), true);
                    PosFile(dirPt, _ptoRef);
                }
                #endregion Salvando

                #endregion Criar Features do Flag
            }
            catch (Exception ex)
            {
                _exception = ex;
            }
        }

        /// <summary>
        /// Marks every landmark of the given type as deleted instead of removing it, which leaves
        /// the collection unchanged during the foreach. The Add methods then add new landmarks next
        /// to the flagged ones.
        /// </summary>
        private void DeleteLandmarksFromGivenField(Field field, LandmarkType type)
        {
            foreach (Landmark landmark in field.Landmarks)
            {
                if (landmark.Type == type)
                {
                    landmark.IsDeleted = true;
                }
            }
        }

        /// <summary>
        /// Flags each pattern whose exact runtime type equals the given type; subclasses do not
        /// match. If any pattern in a group matched, the whole group is flagged, even when it also
        /// holds patterns of another type.
        /// </summary>
        private void DeleteABsFromGivenField(Field field, Type type)
        {
            foreach (PatternGroup patternGroup in field.GuidanceGroups)
            {
                bool hasAB = false;
                foreach (var pattern in patternGroup.Patterns)
                {
                    if (pattern.GetType() == type)
                    {
                        pattern.IsDeleted = true;
                        hasAB = true;
                    }
                }
                if (hasAB)
                {
                    patternGroup.IsDeleted = true;
                }
            }
        }

        /// <summary>
        /// Finds or creates the client, farm and field entries in summaryW and returns the field.
        /// Keys are the lowercased names joined without separators, so lookups ignore case.
        /// Example: "Sul", "Alta", "T1" give the keys "sul", "sulalta" and "sulaltat1".
        /// </summary>
        internal Field CFFSetup(string clientName, string farmName, string fieldName)
        {
            var clientKey = clientName.ToLowerInvariant();
            var client = summaryW.Clients.FirstOrDefault(x => x.Key == clientKey);
            if (client == null)
            {
                // The key is lowercased, but Name keeps the caller's casing.
                client = new Client(clientKey);
                client.Name = clientName;
                client.UpdatedUTC = DateTime.UtcNow;
                summaryW.Clients.Add(client);
            }

            var farmKey = clientName.ToLowerInvariant() + farmName.ToLowerInvariant();
            var farm = summaryW.Farms.FirstOrDefault(x => x.Key == farmKey);
            if (farm == null)
            {
                farm = new Farm(farmKey);
                farm.Name = farmName;
                farm.Client = client;
                farm.UpdatedUTC = DateTime.UtcNow;
                summaryW.Farms.Add(farm);
            }

            var fieldKey = clientName.ToLowerInvariant() + farmName.ToLowerInvariant() + fieldName.ToLowerInvariant();
            var fieldP = summaryW.Fields.FirstOrDefault(x => x.Key == fieldKey);
            // An existing entry is returned unchanged; its stored name and farm are not updated. A
            // field read from AgData therefore keeps its earlier name casing.
            if (fieldP == null)
            {
                fieldP = new Field(fieldKey);
                fieldP.Name = fieldName;
                fieldP.Farm = farm;
                fieldP.UpdatedUTC = DateTime.UtcNow;
                summaryW.Fields.Add(fieldP);
            }

            return fieldP;
        }
    }
}
