/*
 * Exercises the agent's data persistence path. Execute writes ten sample T_Data records as XML
 * files into the cache directory, reads every cached file back in batches, and then starts a
 * background thread that makes submissions through ServerProxy and DataSender. Both file steps use
 * only the cache location from DataPersistenceConfig, so files left from earlier runs are read
 * back too. Execute logs any exception from these steps and always returns null.
 */
using System;
using System.Text;
using System.Xml.Serialization;

using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.constant;
using System.IO;
using dradaria.agent.framework.util;
using System.Threading;
using dradaria.agent.pal;

namespace dradaria.agent.module.snmp
{
    public class TestDiscovery : NBaseModule
    {
        private int TASK_ARRAY_SIZE = 20;
        public TestDiscovery()
        {
            this.moduleName = "TestDisovery.dll";
        }



        /// <summary>
        /// The two file steps run synchronously on the calling thread before the new thread starts,
        /// so the caller waits for all the disk work. The scan is reported complete only later,
        /// from the new thread.
        /// </summary>
        public override DTOResponse Execute(DTORequest taskParmeter)
        {
            try
            {
                testSerializer();

                PersistenceTimerCallback();
                new Thread(() => doWorkInSeparateThread(taskParmeter)).Start();
            }
            catch (Exception e)
            {
                if(Logger.IsErrorEnabled) Logger.Error(e);
            }


            return null;
        }

        /// <summary>
        /// Submits null arrays and a null response under the fixed task ids 1 and 2, then calls
        /// scanCompleted on the request. An exception before that last call ends the thread without
        /// reaching it.
        /// </summary>
        private void doWorkInSeparateThread(DTORequest taskParmeter)
        {
            ServerProxy proxy = ServerProxy.Instance;
            T_InterfaceData[] interfaceDatas = null;

            proxy.submitInterfaceTask(interfaceDatas, 1, true);

            ServerProxy proxyX = ServerProxy.Instance;
            T_RemoteExecutionTaskResult[] response = null;

            proxyX.submitRemoteExectionTask(response, 2);

            DTOResponse resp = null;
            int taskId = 2;

            DataSender.getInstance().EnqueueForSubmit(resp, taskId);
            taskParmeter.scanCompleted();
        }

        /// <summary>
        /// Returns the name built for the last record, whether or not its write succeeded.
        /// </summary>
        public String testSerializer(){
            String fileName = null ;
            int testDataLen = 10;
            T_Data[] testData = new T_Data[testDataLen];
            for (int i = 0; i < testDataLen; i++)
            {
                testData[i] = makeTdata(i);
            }

            if (testData != null && testData.Length > 0)
            {

                XmlSerializer ser = new XmlSerializer(typeof (T_Data));
                foreach (T_Data data in testData)
                {
                    if (data != null)
                    {
                        StreamWriter writer = null;
                        try
                        {

                            // Each record gets its own file, named from its TaskID plus the
                            // current tick count; TaskID 3, for example, gives a name ending in
                            // 3_<ticks>.xml.
                            fileName = getFileName(data.TaskID.ToString());
                            writer = new StreamWriter(fileName);
                            ser.Serialize(writer, data);
                        }
                        catch (Exception e)
                        {
                            if (Logger.IsErrorEnabled) Logger.Error(e);
                        }
                        finally
                        {
                            if (writer != null)
                            {
                                writer.Close();
                            }
                        }

                        System.Threading.Thread.Sleep(10);
                    }
                }
            }

            return fileName;
        }


        /// <summary>
        /// Reads the cached files in the order FileInfoComparator gives and groups the deserialized
        /// records into arrays of TASK_ARRAY_SIZE (20). When an array fills, it is dropped and a
        /// new one starts with the next file. For 45 files that makes two full arrays and a last
        /// one trimmed to 5 entries. A file that fails to deserialize is logged and skipped without
        /// taking a slot.
        /// </summary>
        public void PersistenceTimerCallback()
        {
            FileInfo[] sortedList = retreiveSortedFileList(true,null);
            if (sortedList != null)
            {
                XmlSerializer ser = new XmlSerializer(typeof (T_Data));
                int currCount = 0;
                int arrayIdx = 0;
                T_Data[] tDataArr = null;
                foreach (FileInfo file in sortedList)
                {
                    if (tDataArr == null)
                    {
                        tDataArr = new T_Data[TASK_ARRAY_SIZE];
                    }


                    FileStream reader = null;
                    try
                    {


                        // FileMode.Open throws if a listed file is gone. The catch logs that and
                        // moves on, and finally closes any stream that did open.
                        reader = new FileStream(file.FullName, FileMode.Open);
                        T_Data data = (T_Data) ser.Deserialize(reader);
                        tDataArr[arrayIdx++] = data;
                        currCount++;
                        if (currCount == TASK_ARRAY_SIZE)
                        {
                            tDataArr = null;
                            currCount = 0;
                            arrayIdx = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        if(Logger.IsErrorEnabled) Logger.Error(e);
                    }

                    finally
                    {
                        if (reader != null)
                        {
                            reader.Close();
                        }
                    }
                }
                //last batch with the odd number of items
                if (tDataArr != null && currCount > 0)
                {
                    Array.Resize(ref tDataArr, currCount);    
                }
                
            }
        }

        
        
        /// <summary>
        /// Returns null when the cache directory does not exist. Otherwise it returns all the
        /// directory's files, sorted by FileInfoComparator with the oldestTime flag.
        /// </summary>
        private FileInfo[] retreiveSortedFileList(bool oldestTime,String match)
        {
            FileInfo[] sortedFiles = null;
            DirectoryInfo directory = new DirectoryInfo(DataPersistenceConfig.Instance.CacheLocation);
            if (directory.Exists)
            {
                sortedFiles = directory.GetFiles();
                if (sortedFiles != null && sortedFiles.Length > 0)
                {
                    Array.Sort(sortedFiles, new FileInfoComparator(oldestTime));
                }
            }
            return sortedFiles;
        }

        /// <summary>
        /// Reads one XML file back as a T_Data and discards the result. The using block closes the
        /// stream even if deserialization throws, and in that case the debug line is not reached.
        /// </summary>
        public void deserialize(String fileName)
        {
            XmlSerializer ser = new XmlSerializer(typeof(T_Data));
            using (FileStream reader = new FileStream(fileName, FileMode.Open))
            {
                T_Data tdata = (T_Data)ser.Deserialize(reader);
            }

            if(Logger.IsDebugEnabled) Logger.Debug("Done deserializing");
        }

        /// <summary>
        /// Builds a sample record from idx. The prefix increments change idx while the second
        /// element is built: for idx 3, TaskID is 3 and DataDelay 7, the first element holds "Val
        /// 3"/"SD 3" and the second "Val 4"/"SD 5".
        /// </summary>
        private T_Data makeTdata(int idx)
        {
            T_Data td = new T_Data();
            td.DataDelay = 4 + idx;
            td.LocalScanTime = DateTime.Now.ToLocalTime().ToShortTimeString();
            td.TaskID = idx;
            
            td.ErrorMessage = "None " + idx;

            T_Cooked cooked = new T_Cooked();
            cooked.CookedData = "Val " + idx;
            cooked.ScanDetail = "SD " + idx;

            T_Cooked cooked1 = new T_Cooked();
            cooked1.CookedData = "Val " + ++idx;
            cooked1.ScanDetail = "SD " + ++idx;

            td.Cooked = new T_Cooked[]{cooked,cooked1};

            return td;
        }

    




        private String getFileName(String taskId)
        {
            StringBuilder builder = new StringBuilder(DataPersistenceConfig.Instance.CacheLocation);
            builder.Append("//").Append(taskId).Append("_").Append(DateTime.Now.Ticks);
            builder.Append(".xml");

            return builder.ToString();
        }
    }
}
