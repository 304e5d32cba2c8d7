/*
 * Stores results, settings and the relations between them in three XML files under one folder,
 * plus one file per result holding its protobuf-serialized content. Every read loads the XML it
 * needs from disk again. Each write loads or creates the whole file, changes it and saves it while
 * holding ioLock. New records are inserted at the top of their root element, so document order
 * runs newest first and the first record carries the highest id, which is how the next id is
 * derived. Results link to a parent through a parentId element and to settings through Relation
 * records that pair a resultID with a settingID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Telvanex.Data.Entities;
using Telvanex.DB;
using static Telvanex.Shared.Data.DBTypesExtension;
using ProtoBuf;

namespace Telvanex.Data
{
    public class DBConnector
    {
        /// <summary>
        /// Results, settings and relation reads and all inserts and saves take this lock.
        /// </summary>
        readonly object ioLock;
        /// <summary>
        /// Root folder. The three XML files and the content folder sit directly under it.
        /// </summary>
        string FilePath;

        /// <summary>
        /// Name of the folder holding one content file per result, named after the result id with a
        /// ".txt" extension.
        /// </summary>
        readonly string ImageFolderTag;
        readonly string filePathResults;
        readonly string filePathSettings;
        readonly string filePathRelations;
        readonly string ResultsFileTag;
        readonly string ResultsTag;
        readonly string ResultTag;
        readonly string IDTag;

        readonly string RelationsFileTag;
        readonly string RelationsTag;
        readonly string RelationTag;

        readonly string DataTag;
        readonly string DatatypeTag;
        readonly string ParentIDTag;
        readonly string CreatedTag;
        readonly string ResultIDTag;

        readonly string SettingsFileTag;
        readonly string SettingsTag;
        readonly string SettingTag;
        readonly string SettingIDTag;
        readonly string NameTag;
        readonly string TypeTag;

        /// <summary>
        /// Each method reassigns these before using them, so they carry nothing that a later call
        /// relies on.
        /// </summary>
        private XDocument xDocumentResults;
        private XDocument xDocumentSettings;
        private XDocument xDocumentRelations;
        
        public DBConnector(string _filePath, bool isForTest)
        {
            ioLock = new object();
            // Test mode changes only the file and folder names, so test data can share a root
            // folder with the normal files without overwriting them.
            if (isForTest)
            {
                ResultsFileTag = "DBResultsTest.xml";
                SettingsFileTag = "DBSettingsTest.xml";
                RelationsFileTag = "DBRelationsTest.xml";
                ImageFolderTag = "DBResultImagesTest";
            }
            else
            {
                ResultsFileTag = "DBResults.xml";
                SettingsFileTag = "DBSettings.xml";
                RelationsFileTag = "DBRelations.xml";
                ImageFolderTag = "DBResultImages";
            }

            FilePath = _filePath;
            // Paths are joined with a literal "//" separator. The content file paths in
            // LoadResultXml and AddProtoResultXml are built the same way and must stay in step
            // with these.
            filePathResults = _filePath + @"//" + ResultsFileTag;
            filePathSettings = _filePath + @"//" + SettingsFileTag;
            filePathRelations = _filePath + @"//" + RelationsFileTag;
            ResultsTag = "Results";
            ResultTag = "Result";
            IDTag = "id";

            RelationsTag = "Relations";
            RelationTag = "Relation";

            DataTag = "data";
            DatatypeTag = "datatype";
            ParentIDTag = "parentId";
            CreatedTag = "created";
            ResultIDTag = "resultID";

            SettingTag = "Setting";
            SettingsTag = "Settings";
            SettingIDTag = "settingID";
            NameTag = "name";
            TypeTag = "type";
        }

        /// <summary>
        /// Reads the bytes written by Serialize back as a ProtoResult using protobuf-net.
        /// </summary>
        object Deserialize(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return Serializer.Deserialize<ProtoResult>(stream);
            }
        }

        /// <summary>
        /// Ids are handed out from 1 upward, so zero or a negative id cannot name a stored result.
        /// The returned DBResult gets its type hint from the enum and is given LoadResultXml as a
        /// delegate.
        /// </summary>
        public DBResult WrapProtoResultXml(int resultId, Telvanex.Shared.Data.DBTypesExtension.ProtoResultType type)
        {
            if (resultId <= 0)
            {
                throw new ArgumentException("Invalid result id");
            }
            return new DBResult(resultId, type.GetDBTypeHint(), LoadResultXml);
        }

        /// <summary>
        /// Checks that the id exists in the results file, then deserializes its content file and
        /// collects its direct children. SingleOrDefault also throws if two records share the id.
        /// The nested lock taken in GetSubresultsXml succeeds because a thread can re-enter a
        /// Monitor lock it already holds.
        /// </summary>
        private Tuple<object,IEnumerable<DBResult>> LoadResultXml(int resultId) {

            lock(ioLock){
                xDocumentResults = XDocument.Load(filePathResults);
                XElement e = xDocumentResults.Element(ResultsTag)
                                .Descendants(ResultTag)
                                .SingleOrDefault(p => (p.Attribute(IDTag).Value == resultId.ToString())); 
                if (e == null){
                    throw new ArgumentException("Nonexisting id");
                }

                // For example, id 12 reads FilePath//DBResultImages//12.txt, or the Test folder in
                // test mode.
                byte[] contentData = File.ReadAllBytes(FilePath + @"//" + ImageFolderTag + @"//" + resultId.ToString() + ".txt");
                object content = Deserialize(contentData);
                IEnumerable<DBResult> children = GetSubresultsXml(resultId);

                return Tuple.Create(content, children);
            }
        }

        private IEnumerable<DBResult> GetSubresultsXml(int parentresultId){
            List<DBResult> subresults = new List<DBResult>();
            lock(ioLock){
                xDocumentResults = XDocument.Load(filePathResults);
                // Top-level results have an empty parentId and are dropped here, so Int32.Parse
                // below only ever sees a number.
                IEnumerable<XElement> list = xDocumentResults.Element(ResultsTag)
                                .Descendants(ResultTag)
                                .Where(i => i.Element(ParentIDTag).Value != "");
                
                foreach (XElement item in list){
                    if (Int32.Parse(item.Element(ParentIDTag).Value) == parentresultId){
                        subresults.Add(new DBResult(Int32.Parse(item.Attribute(IDTag).Value), item.Element(DatatypeTag).Value, LoadResultXml));
                    }
                }
                // Document order is newest first because inserts use AddFirst. Reversing restores
                // insertion order, so children with ids 9, 7, 4 come back as 4, 7, 9.
                subresults.Reverse(0, subresults.Count);
                return subresults;
            }
        }
        /// <summary>
        /// Returns only top-level results, or an empty list when no results file exists yet. A
        /// result is marked connected when at least one Relation record names its id. Each entry
        /// also receives GetSettingsByResultIdXml so its settings can be fetched through it.
        /// </summary>
        public IEnumerable<DBResult> GetResultsXml(){
            List<DBResult> results = new List<DBResult>();
            if (File.Exists(filePathResults)){
                lock(ioLock){
                    xDocumentResults = XDocument.Load(filePathResults);
                    var list = xDocumentResults.Element(ResultsTag)
                                .Descendants(ResultTag)
                                .Where(it => it.Element(ParentIDTag).Value == "");
                
                    foreach (var item in list){
                        int resultId = Int32.Parse(item.Attribute(IDTag).Value);
                        bool isConnected = false;
                        if (File.Exists(filePathRelations)) { 
                            xDocumentRelations = XDocument.Load(filePathRelations);
                            if (xDocumentRelations.Element(RelationsTag)
                            .Descendants(RelationTag).Any(p 
                            => p.Element(ResultIDTag).Value == resultId.ToString()))
                            {
                                isConnected = true;
                            }
                        }
                        results.Add(new DBResult(resultId, item.Element(DatatypeTag).Value, LoadResultXml, isConnected, GetSettingsByResultIdXml, DateTime.Parse(item.Element(CreatedTag).Value)));
                    }
                }
            }
            // Newest first, using the created timestamp parsed from each record.
            return results.OrderByDescending(p => p.Created).ToList();
        }

        /// <summary>
        /// Works like one entry of GetResultsXml but accepts any result, including children. It
        /// throws DataException both when the results file is absent and when no record carries the
        /// id.
        /// </summary>
        public DBResult GetResultXml(int resultId){
            lock(ioLock){
                bool isConnected = false;
                if (File.Exists(filePathResults)){
                    XElement el = XDocument.Load(filePathResults).Element(ResultsTag)
                                .Descendants(ResultTag)                             
                                .SingleOrDefault(p => (p.Attribute(IDTag).Value == resultId.ToString()));
                    if (el == null)
                    {
                        throw new DataException($"Result with Id {resultId} not found in database");
                    }
                    if (File.Exists(filePathRelations))
                    {
                        if (XDocument.Load(filePathRelations).Element(RelationsTag)
                            .Descendants(RelationTag).Any(p
                            => p.Element(ResultIDTag).Value == resultId.ToString()))
                        {
                            isConnected = true;
                        }
                    }
                    return new DBResult(resultId, el.Element(DatatypeTag).Value, LoadResultXml, isConnected, GetSettingsByResultIdXml, DateTime.Parse(el.Element(CreatedTag).Value));
                }
                throw new DataException($"Result with Id {resultId} not found in database");
            }
        }
        /// <summary>
        /// protobuf-net serialization, the counterpart of Deserialize.
        /// </summary>
        private byte[] Serialize<T>(T obj)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Parses the file with XmlDocument and takes the first match of the XPath "//name" in
        /// document order. Because all inserts use AddFirst, that match is the most recently added
        /// record.
        /// </summary>
        private XmlNode GetFirstNode(string elementName, string filePath){
            XmlDocument xmlDoc = new XmlDocument(); 
            xmlDoc.Load(filePath); 
            return xmlDoc.SelectNodes(@"//" + elementName)[0];
        }
        public int AddProtoResultXml(ProtoResult result, int? parentResult = null){
            
            // Serialization happens before taking the lock, to keep the locked section short. A
            // null result is stored as an empty content file with the datatype "null".
            byte[] serializedResult = result == null ? new byte[0] : Serialize(result);
            lock (ioLock)
            {
                int id;
                //create file if it does not exist;
                if (!File.Exists(filePathResults)){
                    // A new file starts with an empty root, and its first result gets id 1.
                    id = 1;
                    xDocumentResults = new XDocument(new XElement(ResultsTag,""));
                    xDocumentResults.Save(filePathResults);
                }
                else{
                    // The next id is the newest id plus one. For example, if the first Result has
                    // id="7", the new one gets 8.
                    id = Int32.Parse(GetFirstNode(ResultTag,filePathResults).Attributes.GetNamedItem(IDTag).Value) +1;
                }
                xDocumentResults = XDocument.Load(filePathResults);
                // A null parentResult turns into an empty string through Nullable ToString, and
                // that empty element is how top-level results are recognised. The created time is
                // local DateTime.Now, which GetResultsXml and GetResultXml parse back with
                // DateTime.Parse. The data element stays empty, because the content goes into the
                // separate file.
                xDocumentResults.Element(ResultsTag).AddFirst(new XElement(ResultTag,
                                                    new XElement(ParentIDTag, parentResult.ToString()),
                                                    new XElement(DatatypeTag,result == null?"null" : result.GetDBTypeHint()),
                                                    new XElement(CreatedTag, DateTime.Now),
                                                    new XElement(DataTag,""),
                                                    new XAttribute(IDTag, id)));
                xDocumentResults.Save(filePathResults);
                // The content folder is created on the first save that needs it.
                if (!Directory.Exists(FilePath + @"//" + ImageFolderTag))
                    Directory.CreateDirectory(FilePath + @"//" + ImageFolderTag);
                File.WriteAllBytes(FilePath + @"//" + ImageFolderTag + @"//" + id.ToString() + ".txt", serializedResult); //result name is result ID, file is a txt with serialized proto result
                
                return id;
            }
        }
        /// <summary>
        /// An Id of 0 means a setting not yet stored. It gets the next id and is added at the top.
        /// Any other Id rewrites the matching record in place. The passed setting's Id is changed,
        /// so afterwards the caller can pass it to InsertRelationXml.
        /// </summary>
        public void SaveSettingXml(ResultSetting setting){
            lock (ioLock){
            if (File.Exists(filePathSettings)){
                xDocumentSettings = XDocument.Load(filePathSettings);
                var settings = xDocumentSettings.Element(SettingsTag);
                if (setting.Id != 0) //if setting already exists in DB
                {
                    // ReplaceAll removes the existing child elements and attributes, so the id
                    // attribute has to be added back along with the new values.
                    settings.Descendants(SettingTag)
                                .SingleOrDefault(p => (p.Attribute(IDTag).Value == setting.Id.ToString())).ReplaceAll(
                                    new XElement(NameTag, setting.Name),
                                    new XElement(TypeTag, setting.Type),
                                    new XElement(DataTag, setting.Data),
                                    new XAttribute(IDTag, setting.Id));
                    xDocumentSettings.Save(filePathSettings);
                    return;
                }
                else
                    setting.Id = Int32.Parse(GetFirstNode(SettingTag, filePathSettings).Attributes.GetNamedItem(IDTag).Value) +1;
            }
            else
            {
                setting.Id = 1;
                xDocumentSettings = new XDocument(new XElement(SettingsTag, ""));
                xDocumentSettings.Save(filePathSettings);
            }
            XElement settingsRoot = xDocumentSettings.Element(SettingsTag);
            settingsRoot.AddFirst(new XElement(SettingTag,
                                                new XElement(NameTag, setting.Name),
                                                new XElement(TypeTag, setting.Type),
                                                new XElement(DataTag, setting.Data),
                                                new XAttribute(IDTag, setting.Id)));
            xDocumentSettings.Save(filePathSettings);
            }
        }
        /// <summary>
        /// get input settings of given method
        /// </summary>
        /// <param name="resultId">id of performed method</param>
        public IEnumerable<ResultSetting> GetSettingsByResultIdXml(int resultId)
        {
            // Returns an empty list unless all three files exist. Otherwise it adds one setting
            // per Relation record whose resultID matches, looking up each setting by its id
            // attribute.
            List<ResultSetting> settings = new List<ResultSetting>();
            if (File.Exists(filePathSettings) && File.Exists(filePathResults) && File.Exists(filePathRelations))
            {
                lock (ioLock)
                {
                    var rel = XDocument.Load(filePathRelations).Element(RelationsTag);
                    var set = XDocument.Load(filePathSettings).Element(SettingsTag);
                    foreach (XElement elRel in rel.Descendants(RelationTag).Where(p => (p.Element(ResultIDTag).Value == resultId.ToString())))
                    {
                        var elSet = set.Descendants(SettingTag)
                                        .SingleOrDefault(p => (p.Attribute(IDTag).Value == elRel.Element(SettingIDTag).Value));
                        settings.Add(new ResultSetting()
                        {
                            Id = Int32.Parse(elSet.Attribute(IDTag).Value),
                            Name = elSet.Element(NameTag).Value,
                            Type = elSet.Element(TypeTag).Value,
                            Data = elSet.Element(DataTag).Value
                        });
                    }
                }
            }
            return settings;
        }
        public void InsertRelationXml(int resultId, int settingId){
            // Zero is the Id that an unsaved setting carries (see SaveSettingXml), so relations
            // can only link records that are already stored.
            if (resultId == 0 || settingId == 0)
                throw new ArgumentException("Cannot create relation between unsaved objects.");

            lock (ioLock){
            int id= 1;
            if (File.Exists(filePathRelations)){
                // Uses the same newest-id-plus-one rule as results and settings.
                id = Int32.Parse(GetFirstNode(RelationTag,filePathRelations).Attributes.GetNamedItem(IDTag).Value) +1;
            }
            else
            {
                xDocumentRelations = new XDocument(new XElement(RelationsTag, ""));
                xDocumentRelations.Save(filePathRelations);
            }

            xDocumentRelations = XDocument.Load(filePathRelations);
            XElement rel = xDocumentRelations.Element(RelationsTag);
            rel.AddFirst(new XElement(RelationTag,
                                        new XElement(ResultIDTag, resultId),
                                        new XElement(SettingIDTag, settingId),
                                        new XAttribute(IDTag, id)));
            xDocumentRelations.Save(filePathRelations);
            }

        }

        class SettingsForTransfer
        {
            public string Name;
            public string Type;
            public object Data;
            public SettingsForTransfer(string name, string type,object data)
            {
                this.Name = name;
                this.Type = type;
                this.Data = data;
            }
        }
    }
}
