/*
 * Reads managed-object properties from a Vim25 web service and waits on server-side tasks.
 * GetProperties fetches named properties of one object through the property collector.
 * EnumObjectsWithProperties does the same for every object of one type under the root folder,
 * reached through a container view. TaskState reads a task's "info" property through
 * GetProperties, and WaitForTaskCompletion calls TaskState once a second until the task leaves the
 * queued and running states. The static lastError is shared by these methods and holds the latest
 * failure text.
 */
using System;
using System.Collections.Generic;
using Vim25Api;
using System.Threading;
using System.IO;


namespace Managed
{
    public class CESXiUtils
    {
         /// <summary>
         /// Shared by all callers and threads. GetProperties overwrites it on a caught exception,
         /// and TaskState overwrites it when a task reports an error; nothing here clears it.
         /// </summary>
         public static string lastError;
        
         /// <summary>
         /// Returns only the requested names the server sent back, so a property the server leaves
         /// out is simply absent and callers must check Count or ContainsKey. For example, asking
         /// for {"info"} on a task yields one entry keyed "info".
         /// </summary>
         static public Dictionary<String, Object> GetProperties(
      VimService service,
      ServiceContent sc,
      ManagedObjectReference moRef,
      String[] properties
      )
         {
          try
          {
              //-----------------------------------------------------
              // Set Up Property Spec
              //-----------------------------------------------------
              PropertySpec propspec = new PropertySpec();
              propspec.type = moRef.type;
              propspec.pathSet = properties;

              //-----------------------------------------------------
              // Setup ObjectSpec
              //-----------------------------------------------------
              ObjectSpec objspec = new ObjectSpec();
              objspec.obj = moRef;

              //-----------------------------------------------------
              // PropertyFilterSpec
              //-----------------------------------------------------
              PropertyFilterSpec pfspec = new PropertyFilterSpec();
              pfspec.propSet = new PropertySpec[] { propspec };
              pfspec.objectSet = new ObjectSpec[] { objspec };

              // The single filter has one object and no traversal, so only moRef itself is
              // examined.
              ObjectContent[] ocs = service.RetrieveProperties(
                  sc.propertyCollector,
                  new PropertyFilterSpec[] { pfspec });

              Dictionary<String, Object> dic
                  = new Dictionary<String, Object>(
                      properties.Length);
              if (ocs != null)
              {
                  for (int i = 0; i < ocs.Length; i++)
                  {
                      ObjectContent oc = ocs[i];
                      DynamicProperty[] dps = oc.propSet;
                      if (dps != null)
                      {
                          foreach (DynamicProperty dp in dps)
                          {
                              // Each returned property is compared with every requested name, so a
                              // name repeated in properties makes Add throw ArgumentException on
                              // its second match.
                              foreach (String propName in properties)
                              {
                                  if (propName.Equals(dp.name))
                                  {
                                      dic.Add(propName, dp.val);
                                  }
                              }
                          }
                      }
                  }
              }
              return dic;
          }
          catch ( StackOverflowException e)
          {
              lastError = e.Message;
              return new Dictionary<String, Object>(
                      properties.Length);
          }
         }



        /// <summary>
        /// Creates a recursive container view over everything under rootFolder, limited to
        /// moRefType. The collector then walks the view, and the result maps each object's
        /// reference to its name-value pairs.
        /// </summary>
        static public Dictionary<ManagedObjectReference,
                Dictionary<String, Object>> EnumObjectsWithProperties(
                    VimService service,
                    ServiceContent sc,
                    string moRefType,
                    string[] properties)
        {
            ManagedObjectReference container = service.CreateContainerView(
                sc.viewManager,
                sc.rootFolder,
                new string[] { moRefType },//types
                true);//recursive

            // Leads the collector from the ContainerView through its "view" property to the
            // objects the view contains; without it only the view itself would be examined.
            TraversalSpec tSpec = new TraversalSpec();
            tSpec.name = "traverseEntities";
            tSpec.path = "view";
            tSpec.skip = false;
            tSpec.type = "ContainerView";

            // Create Property Spec
            PropertySpec propspec = new PropertySpec();
            propspec.type = moRefType;
            propspec.pathSet = properties;
            propspec.all = false;

            // Now create Object Spec
            ObjectSpec objspec = new ObjectSpec();
            objspec.selectSet = new Vim25Api.SelectionSpec[] { tSpec };
            objspec.obj = container;
            // skip = true keeps the container view out of the results, so only objects reached by
            // the traversal appear.
            objspec.skip = true;
            // Create PropertyFilterSpec using the PropertySpec and ObjectPec
            // created above.
            PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec();
            propertyFilterSpec.propSet = new PropertySpec[] { propspec };
            propertyFilterSpec.objectSet = new ObjectSpec[] { objspec };

            ObjectContent[] ocs
                = service.RetrieveProperties(sc.propertyCollector,
                    new PropertyFilterSpec[] { propertyFilterSpec });

            // A null reply means no object matched, and an empty dictionary is returned.
            if (ocs == null)
                return new Dictionary<ManagedObjectReference, Dictionary<string, object>>();

            Dictionary<ManagedObjectReference, Dictionary<String, Object>> dict = new Dictionary<ManagedObjectReference, Dictionary<string, object>>(ocs.Length);

            foreach (ObjectContent oc in ocs)
            {
                // Objects returned without properties are left out of the result.
                if (oc.propSet != null)
                {
                    Dictionary<String, Object> dic = new Dictionary<string, object>(oc.propSet.Length);
                    foreach (DynamicProperty dp in oc.propSet)
                    {
                        dic.Add(dp.name, dp.val);
                    }
                    dict.Add(oc.obj, dic);
                }
            }
            return dict;
        }

        /// <summary>
        /// Reads the task's info once. percent is updated only while running or on success, retobj
        /// only on success and lastError only on error; other states leave them unchanged. An empty
        /// reply is reported as error without setting lastError.
        /// </summary>
        static public TaskInfoState TaskState(
           VimService service, ServiceContent sc,
           ManagedObjectReference moref, ref int percent, ref object retobj)
        {
            Dictionary<String, Object> props = GetProperties(service, sc, moref, new string[] { "info" });
            if (props.Count > 0)
            {
                TaskInfo info = props["info"] as TaskInfo;
                if (info.state == TaskInfoState.running || info.state == TaskInfoState.success)
                    percent = info.progress;
                if (info.state == TaskInfoState.success)
                    retobj = info.result;
                if (info.state == TaskInfoState.error)
                    lastError = info.error.localizedMessage;

                return info.state;
            }
            else
                return TaskInfoState.error;
        }

         /// <summary>
         /// Returns only once the state is neither queued nor running. Progress goes into a local
         /// and is discarded, while retobj gets the task result on success.
         /// </summary>
         static public TaskInfoState WaitForTaskCompletion(
           VimService service, ServiceContent sc, 
           ManagedObjectReference task, 
           ref object retobj)
            {
             int prog = 0;
             TaskInfoState state = TaskState(service, sc, task, ref prog, ref retobj);
                while(state == TaskInfoState.queued || state == TaskInfoState.running)
                {
                    Thread.Sleep(1000);
                    state = TaskState(service, sc, task, ref prog, ref retobj);
                }
            return state;
            }

         /// <summary>
         /// Fits AppDomain.UnhandledException. The relative file name resolves against the current
         /// directory, and WriteAllText replaces the file, so only the latest failure is kept: its
         /// message, a blank line, then the stack trace.
         /// </summary>
         static public void UnhandledExceptionsHandler(object sender, UnhandledExceptionEventArgs args)
         {
             Exception e = (Exception)args.ExceptionObject;
             File.WriteAllText("LastCLRFailureStack.log", e.Message + "\r\n\r\n");
             File.AppendAllText("LastCLRFailureStack.log", e.StackTrace);
         }
    }
}
