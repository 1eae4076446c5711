/*
 * Calls Oracle stored procedures over one shared OracleConnection, which the constructor opens and
 * each call reopens when its state is Closed. All ExecuteCommand overloads except the (string,
 * int) one look up three parallel tables by procedure name: parameter names, Oracle types and
 * directions. They pair those tables by index with the caller's values. They then either map a
 * cursor to objects through Dapper or run an OracleCommand and read a return value. Every overload
 * catches any exception, logs it to console and file, and returns a fallback: the caller's list or
 * id, null, default(DateTime) or false.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Oracle.ManagedDataAccess.Client;
using System.Data;
using System.Linq;
using CameraLibrary.Database.DatabaseObjects;

namespace CameraLibrary.Database
{
    /// <summary>
    /// Connects to Oracle Database
    /// </summary>
    public class OracleDatabaseRequester
    {
        /// <summary>
        /// The one connection every call uses. After the constructor returns it always holds an
        /// OracleConnection, because both the success and failure paths of ConnectToDatabase store
        /// one.
        /// </summary>
        private OracleConnection connection;

        /// <summary>
        /// Commands read the connection through this at the moment they run, so a reconnect made
        /// earlier in the same call is the one they use.
        /// </summary>
        private OracleConnection getConnection()
        {
            return connection;
        }

        /// <summary>
        /// Replaces the stored connection; the previous object is simply dropped from this field.
        /// </summary>
        private void setConnection(OracleConnection value)
        {
            connection = value;
        }

        //Default values; ORACLE_DB_HOST names another host
        private static string ip = Environment.GetEnvironmentVariable("ORACLE_DB_HOST") ?? "192.168.100.129";
        /// <summary>
        /// Port and SID are fixed, while host, user and password may come from environment
        /// variables. These static initializers run once when the class is first used, so changing
        /// the variables later has no effect on a running process.
        /// </summary>
        private static string port = "1521";
        /// <summary>
        /// The connect string uses SID addressing in CONNECT_DATA, not a service name.
        /// </summary>
        private static string sid = "orclgps";
        /// <summary>
        /// The user ID and password are sent inside the connection string; ORACLE_DB_USER and
        /// ORACLE_DB_PASSWORD name other ones.
        /// </summary>
        private static string login = Environment.GetEnvironmentVariable("ORACLE_DB_USER") ?? "WEBSERVICE";
        /// <summary>
        /// Falls back to a built-in value like the host and login above when ORACLE_DB_PASSWORD is
        /// unset.
        /// </summary>
        private static string password = Environment.GetEnvironmentVariable("ORACLE_DB_PASSWORD") ?? "CHANGE_ME";

        

        /// <summary>
        /// Gets the Database Connection String
        /// </summary>
        private string GetConnectionString()
        {
            // Values are inserted without escaping, so a host, user or password containing ';',
            // '=' or parentheses would change the structure of the descriptor or the key-value
            // list.
            return string.Format("Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1}))(CONNECT_DATA=(SID={2})));User Id={3};Password={4};",ip,port,sid,login,password);
        }

        /// <summary>
        /// Constructor for the Database Class
        /// </summary>
        public OracleDatabaseRequester()
        {
            // Connecting eagerly never throws out of the constructor: on failure the object is
            // still built, holding a Closed connection that the first ExecuteCommand retries.
            ConnectToDatabase();
        }
        
        /// <summary>
        /// Opens a new connection and stores it. On failure the connection is closed and stored
        /// all the same, so the next call sees the Closed state and tries again.
        /// </summary>
        private void ConnectToDatabase()
        {
            // This local shadows the field, so a fresh connection object is created on every
            // attempt and only reaches the field through setConnection.
            OracleConnection connection = new OracleConnection();
            connection.ConnectionString = GetConnectionString();
         
            try
            {
                // Open throws when the host is unreachable or the credentials are rejected, which
                // sends control to the catch block below.
                connection.Open();
                Logger.ConsoleLog(Module.ORACLE_DATABASE, LogType.DATABASE, "Succesfully connect to database...", TypeOfText.NORMAL);
                Logger.LogWrite(Module.ORACLE_DATABASE, LogType.DATABASE, "Succesfully connect to database...");
                // The connection is stored only after Open succeeds on this path.
                setConnection(connection);
            }
            catch (Exception e)
            {
                // Failures are logged under the CAMERA_LIBRARY module, while success above is
                // logged under ORACLE_DATABASE.
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse" + e.Message + Environment.NewLine + e.StackTrace, TypeOfText.NORMAL);
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse" + e.Message + Environment.NewLine + e.StackTrace);
                // Closing a connection that never opened leaves its state Closed, which is the
                // exact state the reconnect checks in ExecuteCommand look for.
                connection.Close();
                setConnection(connection);
            }
        }

        /// <summary>
        /// Executes a stored procedure in the Database which returns a list of ClientRequest
        /// </summary>
        /// <param name="procedureName">The name of the procedure.</param>
        /// <param name="valuesForParamaters">The values for procedure paramaters.</param>
        /// <returns>List of Client Requests</returns>
        public List<ClientRequest> ExecuteCommand(string procedureName, object[] valuesForParamaters, List<ClientRequest> newRequests)
        {
            // Everything from the table lookups to the query sits inside this try, so a bad
            // procedure name, a failed reconnect or a database error all end in the catch and
            // return newRequests.
            try
            {
                //Gets the paramaters names from the procedure name
                string[] parametersForProcedure = GetParametersNameForProcedure(procedureName);
                //Gets the types of paramaters
                OracleDbType[] typesOfParamatersForProcedure = GetParameterTypesForProcedure(procedureName);
                //Gets the directions of paramaters
                ParameterDirection[] directionsOfParamatersForProcedure = GetDirectionForProcedure(procedureName, valuesForParamaters.Length);

                // Reconnects only when the state is Closed, as it is after a failed connect.
                if (getConnection().State == ConnectionState.Closed)
                {
                    // ConnectToDatabase itself never throws; if it fails, the query still runs on
                    // a Closed connection, and Dapper opens a closed connection for the call and
                    // closes it afterwards.
                    ConnectToDatabase();
                }

                //Creates the paramaters
                var oracleParamaters = new OracleDynamicParameters();
                // The loop is driven by the names table, so valuesForParamaters needs at least
                // that many entries. For GPS.FLEETCAM_REVIEWLIVESTREAM that means two values, a
                // placeholder for the cursor and then sType; fewer throws IndexOutOfRangeException
                // and the fallback list is returned.
                for (int i = 0; i < parametersForProcedure.Length; i++)
                {
                    // Index i joins all four arrays. For GPS.FLEETCAM_REVIEWLIVESTREAM, index 0
                    // becomes cmycursor as RefCursor InputOutput and index 1 becomes sType as
                    // Varchar2 Input.
                    oracleParamaters.Add(parametersForProcedure[i], value: valuesForParamaters[i],
                        dbType: typesOfParamatersForProcedure[i], direction: directionsOfParamatersForProcedure[i]);
                }

                //Executes procedure
                List<ClientRequest> requests = getConnection().Query<ClientRequest>(procedureName,
                    param: oracleParamaters,
                    commandType: CommandType.StoredProcedure
                    ).
                    ToList();
                //returns list of client requests

                
                return requests;
            }
            catch (Exception e)
            {
                // The same message text is used whether the failure came from connecting, building
                // parameters or running the procedure; only e.Message and the stack trace tell
                // them apart.
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                           Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace, TypeOfText.NORMAL);
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                         Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
                
            }
            // The caller's own list comes back untouched on failure, so what a failure looks like
            // (an empty list, a previous result) is chosen by the caller.
            return newRequests;
        }


        /// <summary>
        /// Same flow as the ClientRequest overload, but the cursor rows are mapped to
        /// HistoricalClientRequest. The overload is picked by the static type of the third
        /// argument.
        /// </summary>
        public List<HistoricalClientRequest> ExecuteCommand(string procedureName, object[] valuesForParamaters, List<HistoricalClientRequest> newRequests)
        {
            try
            {
                //Gets the paramaters names from the procedure name
                string[] parametersForProcedure = GetParametersNameForProcedure(procedureName);
                //Gets the types of paramaters
                OracleDbType[] typesOfParamatersForProcedure = GetParameterTypesForProcedure(procedureName);
                //Gets the directions of paramaters
                ParameterDirection[] directionsOfParamatersForProcedure = GetDirectionForProcedure(procedureName, valuesForParamaters.Length);

                // Only a Closed state triggers a reconnect here, as in every overload.
                if (getConnection().State == ConnectionState.Closed)
                {
                    ConnectToDatabase();
                }

                //Creates the paramaters
                var oracleParamaters = new OracleDynamicParameters();
                for (int i = 0; i < parametersForProcedure.Length; i++)
                {
                    // Parameters are built the same way in every Dapper overload, so changing a
                    // table entry affects every overload that calls the same procedure.
                    oracleParamaters.Add(parametersForProcedure[i], value: valuesForParamaters[i],
                        dbType: typesOfParamatersForProcedure[i], direction: directionsOfParamatersForProcedure[i]);
                }

                //Executes procedure
                List<HistoricalClientRequest> requests = getConnection().Query<HistoricalClientRequest>(procedureName,
                    param: oracleParamaters,
                    commandType: CommandType.StoredProcedure
                    ).
                    ToList();
                //returns list of client requests


                return requests;
            }
            catch (Exception e)
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                           Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace, TypeOfText.NORMAL);
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                         Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);

            }
            // On any exception the caller's list is returned as given.
            return newRequests;
        }


        /// <summary>
        /// Same cursor-to-list flow, mapping rows to AlarmsWithoutVideo. Unlike the first two list
        /// overloads, it writes the procedure name to the console before starting.
        /// </summary>
        public List<AlarmsWithoutVideo> ExecuteCommand(string procedureName, object[] valuesForParamaters, List<AlarmsWithoutVideo> newRequests)
        {
            try
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Executing " + procedureName, TypeOfText.NORMAL);
                //Gets the paramaters names from the procedure name
                string[] parametersForProcedure = GetParametersNameForProcedure(procedureName);
                //Gets the types of paramaters
                OracleDbType[] typesOfParamatersForProcedure = GetParameterTypesForProcedure(procedureName);
                //Gets the directions of paramaters
                ParameterDirection[] directionsOfParamatersForProcedure = GetDirectionForProcedure(procedureName, valuesForParamaters.Length);

                if (getConnection().State == ConnectionState.Closed)
                {
                    ConnectToDatabase();
                }

                //Creates the paramaters
                var oracleParamaters = new OracleDynamicParameters();
                for (int i = 0; i < parametersForProcedure.Length; i++)
                {
                    oracleParamaters.Add(parametersForProcedure[i], value: valuesForParamaters[i],
                        dbType: typesOfParamatersForProcedure[i], direction: directionsOfParamatersForProcedure[i]);
                }

                //Executes procedure
                List<AlarmsWithoutVideo> requests = getConnection().Query<AlarmsWithoutVideo>(procedureName,
                    param: oracleParamaters,
                    commandType: CommandType.StoredProcedure
                    ).
                    ToList();
                //returns list of alarms


                return requests;
            }
            catch (Exception e)
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                           Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace, TypeOfText.NORMAL);
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                         Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);

            }
            // Returned unchanged whenever anything in the try threw.
            return newRequests;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="procedureName">Name of the procedure.</param>
        /// <param name="valuesForParamaters">The values for paramaters.</param>
        public LastLog ExecuteCommand(string procedureName, object[] valuesForParamaters, LastLog lastLog)
        {
            // Only the first mapped row is used. An empty cursor makes ToList()[0] throw
            // ArgumentOutOfRangeException, which is caught and logged as a failure, so the method
            // returns null.
            try
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Executing " + procedureName, TypeOfText.NORMAL);
                //Gets the paramaters names from the procedure name
                string[] parametersForProcedure = GetParametersNameForProcedure(procedureName);
                //Gets the types of paramaters
                OracleDbType[] typesOfParamatersForProcedure = GetParameterTypesForProcedure(procedureName);
                //Gets the directions of paramaters
                ParameterDirection[] directionsOfParamatersForProcedure = GetDirectionForProcedure(procedureName, valuesForParamaters.Length);

                if (getConnection().State == ConnectionState.Closed)
                {
                    ConnectToDatabase();
                }

                //Creates the paramaters
                var oracleParamaters = new OracleDynamicParameters();
                for (int i = 0; i < parametersForProcedure.Length; i++)
                {
                    oracleParamaters.Add(parametersForProcedure[i], value: valuesForParamaters[i],
                        dbType: typesOfParamatersForProcedure[i], direction: directionsOfParamatersForProcedure[i]);
                }



                //Executes procedure
                LastLog request = getConnection().Query<LastLog>(procedureName,
                        param: oracleParamaters,
                        commandType: CommandType.StoredProcedure
                        ).
                        ToList()[0];
                //returns last log object


                return request;
            }
            catch (Exception e)
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                           Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace, TypeOfText.NORMAL);
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                         Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
            }

            // Null is returned for both an empty result and a failed call; the lastLog argument is
            // not what comes back.
            return null;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="procedureName">Name of the procedure.</param>
        /// <param name="valuesForParamaters">The values for paramaters.</param>
        public DateTime ExecuteCommand(string procedureName, object[] valuesForParamaters, DateTime dateTimeObject)
        {
            // Dapper maps the first column of each cursor row to a DateTime, and only the first
            // row is returned.
            try
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Executing " + procedureName, TypeOfText.NORMAL);
                //Gets the paramaters names from the procedure name
                string[] parametersForProcedure = GetParametersNameForProcedure(procedureName);
                //Gets the types of paramaters
                OracleDbType[] typesOfParamatersForProcedure = GetParameterTypesForProcedure(procedureName);
                //Gets the directions of paramaters
                ParameterDirection[] directionsOfParamatersForProcedure = GetDirectionForProcedure(procedureName, valuesForParamaters.Length);

                if (getConnection().State == ConnectionState.Closed)
                {
                    ConnectToDatabase();
                }

                //Creates the paramaters
                var oracleParamaters = new OracleDynamicParameters();
                for (int i = 0; i < parametersForProcedure.Length; i++)
                {
                    oracleParamaters.Add(parametersForProcedure[i], value: valuesForParamaters[i],
                        dbType: typesOfParamatersForProcedure[i], direction: directionsOfParamatersForProcedure[i]);
                }



                //Executes procedure
                List<DateTime> requests = getConnection().Query<DateTime>(procedureName,
                        param: oracleParamaters,
                        commandType: CommandType.StoredProcedure
                        ).
                        ToList();

                // Rows after the first are ignored.
                if (requests.Count > 0)
                {
                    // Reached only when the cursor held at least one row.
                    return requests[0]; 
                }

                //returns date
                return default(DateTime);
            }
            catch (Exception e)
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                           Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace, TypeOfText.NORMAL);
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                         Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
            }

            // Both an empty cursor and a failure end in default(DateTime), the minimum DateTime
            // value, so callers see the same value in either case.
            return default(DateTime);
        }

        
        /// <summary>
        /// Executes the command from the database that is a void procedure.
        /// </summary>
        /// <param name="procedureName">Name of the procedure.</param>
        /// <param name="valuesForParamaters">The values for paramaters.</param>
        /// <returns>False when the call failed; the failure is logged.</returns>
        public bool ExecuteCommand(string procedureName, object[] valuesForParamaters)
        {
            // The console message is skipped only for GPS.FLEETCAM_INSERTLOG. Its failures are
            // still logged to console and file by the catch block below.
            try
            {
                //Logging
                if (procedureName != "GPS.FLEETCAM_INSERTLOG")
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Executing " + procedureName, TypeOfText.NORMAL);

                //Gets the paramaters names from the procedure name
                string[] parametersForProcedure = GetParametersNameForProcedure(procedureName);
                //Gets the types of paramaters
                OracleDbType[] typesOfParamatersForProcedure = GetParameterTypesForProcedure(procedureName);
                //Gets the directions of paramaters
                ParameterDirection[] directionsOfParamatersForProcedure = GetDirectionForProcedure(procedureName, valuesForParamaters.Length);

                // A failed reconnect does not stop the call; Dapper's Execute opens a closed
                // connection itself.
                if (getConnection().State == ConnectionState.Closed)
                {
                    ConnectToDatabase();
                }

                //Creates the paramaters
                var oracleParamaters = new OracleDynamicParameters();
                for (int i = 0; i < parametersForProcedure.Length; i++)
                {
                    // For the input-only procedures in GetDirectionForProcedure, every value is
                    // sent as an input, so the value count must match the names count for that
                    // procedure.
                    oracleParamaters.Add(parametersForProcedure[i], value: valuesForParamaters[i],
                        dbType: typesOfParamatersForProcedure[i], direction: directionsOfParamatersForProcedure[i]);
                }

               

                //Executes procedure
                getConnection().Execute(procedureName, param: oracleParamaters, commandType: CommandType.StoredProcedure);
                // True means Execute returned without throwing; the affected-row count it returns
                // is ignored.
                return true;
            }
            catch (Exception e)
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                           Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace, TypeOfText.NORMAL);
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                         Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);

            }
            // False only follows a caught and logged exception.
            return false;
        }


        /// <summary>
        /// Executes the command from the database that returns an ID.
        /// </summary>
        /// <param name="procedureName">Name of the procedure.</param>
        /// <param name="valuesForParamaters">The values for paramaters.</param>
        /// <param name="id">The identifier.</param>
        public int ExecuteCommand(string procedureName, object[] valuesForParamaters, int id)
        {
            // The id argument is the fallback: it is returned unchanged if anything throws before
            // the assignment in the matching branch below.
            try
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Executing " + procedureName, TypeOfText.NORMAL);
                //Gets the paramaters names from the procedure name
                string[] parametersForProcedure = GetParametersNameForProcedure(procedureName);
                //Gets the types of paramaters
                OracleDbType[] typesOfParamatersForProcedure = GetParameterTypesForProcedure(procedureName);
                //Gets the directions of paramaters
                ParameterDirection[] directionsOfParamatersForProcedure = GetDirectionForProcedure(procedureName, valuesForParamaters.Length);

                // This path uses a raw OracleCommand, which does not open a closed connection
                // itself. If the reconnect fails, ExecuteNonQuery throws InvalidOperationException
                // and the caller's id comes back.
                if (getConnection().State == ConnectionState.Closed)
                {
                    // Reconnecting replaces the field before CreateOracleCommand reads it, so the
                    // command is bound to the new connection.
                    ConnectToDatabase();
                }

                //Creates the paramaters
                using var command = CreateOracleCommand(procedureName, parametersForProcedure, typesOfParamatersForProcedure, directionsOfParamatersForProcedure, valuesForParamaters);

                //Executes procedure
                command.ExecuteNonQuery();

                // Which parameter holds the new id depends on the procedure. Each name read here
                // is index 0 of that procedure's names table, and GetDirectionForProcedure gives
                // index 0 the ReturnValue direction for every one of them.
                if (procedureName.Equals("GPS.FLEETCAM_INSERTEVENTHEADER"))
                {
                    // The value is turned into text and parsed. Text that is not a whole number,
                    // or a number outside the int range, throws here after the procedure has
                    // already run, and id keeps its incoming value.
                    id = int.Parse(command.Parameters["nID"].Value.ToString());
                }
                else if (procedureName.Equals("GPS.web_insert_camhis_request"))
                {
                    // For GPS.web_insert_camhis_request the 15-entry tables put returnValue first
                    // as Int32 ReturnValue, with 14 inputs after it.
                    id = int.Parse(command.Parameters["returnValue"].Value.ToString());
                }
                else if (procedureName.Equals("GPS.fleetcam_inserttimeframe"))
                {
                    // GPS.fleetcam_inserttimeframe types nTimeFrameID as Decimal, and it is still
                    // parsed as an int.
                    id = int.Parse(command.Parameters["nTimeFrameID"].Value.ToString());
                }
                else
                {
                    // Any other procedure must expose a parameter named returnValue; the default
                    // names table also begins with returnValue.
                    id = int.Parse(command.Parameters["returnValue"].Value.ToString());
                }

            }
            catch (Exception e)
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                           Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace, TypeOfText.NORMAL);
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                         Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
            }
            // Either the parsed id or, after a caught exception, the value the caller passed in.
            return id;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="procedureName">Name of the procedure.</param>
        /// <param name="id">The identifier.</param>
        public bool ExecuteCommand(string procedureName, int id)
        {
            // Stays false unless the procedure ran and its return value parsed as a non-zero
            // number.
            bool result = false;

            try
            {
                // This overload logs both the start and the success of the call, unlike the
                // others.
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Executing " + procedureName, TypeOfText.NORMAL);
                // A failed reconnect leaves the connection Closed, and ExecuteNonQuery below then
                // throws into the catch block, so result stays false.
                if (getConnection().State == ConnectionState.Closed)
                {
                    ConnectToDatabase();
                }

              
                // This overload always sends an Int32 return value named returnValue and a single
                // Int32 input named nID, whatever the procedure name. The name tables are not
                // consulted here.
                using var command = CreateOracleCommand(procedureName, new String[] {"returnValue", "nID"}, new OracleDbType[] {OracleDbType.Int32, OracleDbType.Int32},
                    new ParameterDirection[] {ParameterDirection.ReturnValue, ParameterDirection.Input},new object[] { null, id });

                // The procedure runs before the return value is read, so a parse failure below
                // still leaves the procedure executed.
                command.ExecuteNonQuery();
                // The return value is a number; anything but 0 is true. A null or non-integral
                // value throws and leaves result false.
                result = int.Parse(command.Parameters["returnValue"].Value.ToString()) != 0;
                // Success is logged only after the return value parsed. The parameter text shows
                // only the id, since that is the only input.
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DATABASE, "Succesfully executed procedure " + procedureName + " with parameters: " + id);
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Succesfully executed procedure " + procedureName + " with parameters: " +id, TypeOfText.NORMAL);
            }
            catch (Exception e)
            {
                Logger.ConsoleLog(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                           Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace, TypeOfText.NORMAL);
                Logger.LogWrite(Module.CAMERA_LIBRARY, LogType.DATABASE, "Failed to connect to the databse " +
                                                                         Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
            }
            // True only when the procedure's return value parsed to something other than 0; a
            // returned 2 gives true and a returned 0 gives false.
            return result;
        }

        /// <summary>
        /// Gets the parameters name for procedure.
        /// </summary>
        /// <param name="procedureName">Name of the procedure.</param>
        private string[] GetParametersNameForProcedure(string procedureName)
        {
            // Names are compared with string.Equals, which is ordinal and case-sensitive, so the
            // mixed casing in these keys is part of the match. A name spelled in any other case
            // falls through to the last branch.
            if (procedureName.Equals("GPS.FLEETCAM_REVIEWLIVESTREAM"))
            {
                // The cursor parameter comes first, matching RefCursor at index 0 of the types
                // table and InputOutput at index 0 of the directions table.
                return new string[] { "cmycursor", "sType" };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_HISREVIEWLIVESTREAM"))
            {
                return new string[] { "cmycursor", "sType" };
            }
            else if (procedureName.Equals("GPS.fleetcam_reviewlastlog"))
            {
                return new string[] { "cmycursor", "sRecorderID" };
            }
            else if (procedureName.Equals("gps.fleetcam_markhiscam"))
            {
                // A single-parameter procedure, so callers pass exactly one value.
                return new string[] { "nCamHisLogID" };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_INSERTSTREAMURL"))
            {
                return new string[] { "sRecorderid", "nCamNum", "nStatus", "sVideoURL" };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_HISINSERTSTREAMURL"))
            {
                return new string[] { "sRecorderid", "nCamNum", "nStatus", "sVideoURL" };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_INSERTLOG"))
            {
                // The caller's values must follow this order: recorder id, log date, latitude,
                // longitude, speed, direction.
                return new string[] { "sRecorderid", "dLogdate", "nLat", "nLon", "nSpeed", "nDirection" };
            }
            else if (procedureName.Equals("GPS.fleetcam_insertdvrstorage"))
            {
                return new string[] { "sRecorderID", "nSD", "nHDD", "dWhen" };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_INSERTEVENTLOG"))
            {
                return new string[] { "sRecorderid", "nEventid", "dLogdate", "nLat", "nLon", "nSpeed", "nDirection" };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_INSERTIMAGELOG2"))
            {
                // Eleven parameters, so callers pass eleven values in this order; the types table
                // gives the same count.
                return new string[] {"sRecorderid","nCamID","sImageURL","nLatitude","nLongitude","dImageDate","nSpeed","nHeading","nAltitude","nHDOP", "sThumbnail"};
            }
            else if (procedureName.Equals("GPS.FLEETCAM_INSERTEVENTHEADER"))
            {
                // nID comes first because the int overload reads it back after the call, with the
                // ReturnValue direction from GetDirectionForProcedure. dStart and dStop are the
                // two names CreateOracleCommand turns into text.
                return new string[] { "nID", "sDeviceid", "sReason", "nStartLat", "nStartLon", "nStopLat", "nStopLon", "dStart", "dStop" };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_REVIEWEVENTSNOPATH"))
            {
                return new string[] { "cmycursor", "sRecorderID" };
            }
            else if (procedureName.Equals("GPS.web_insert_camhis_request"))
            {
                // Fifteen slots: returnValue first, then the truck, user, request flag, start and
                // end times, type and eight camera ids. Callers pass 15 values with a placeholder
                // at index 0.
                return new string[] { "returnValue", "ntruckid", "sUserID", "nNewRequest", "sStartTime", "sEndTime", "nType", "nCamID1", "nCamID2", "nCamID3", "nCamID4", "nCamID5", "nCamID6", "nCamID7", "nCamID8" };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_SAVEVIDEO"))
            {
                return new string[] { "nID" };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_CLEANUP"))
            {
                return new string[] {
                    "nID"
                };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_CHECKSAVE"))
            {
                // The same two names and order that the (string, int) overload hard-codes.
                return new string[] { "returnValue", "nID" };
            }
            else if (procedureName.Equals("GPS.fleetcam_inserttimeframe"))
            {
                // nTimeFrameID comes first so that it can be read back as the new id.
                return new string[] { "nTimeFrameID", "sRecorderID", "dStartDate", "dEndDate", "nMode" };
            }
            else if (procedureName.Equals("gps.fleetcam_insertdvrstoragetype"))
            {
                return new string[] {"nTimeFrameID", "sType"};
            }
            else if (procedureName.Equals("gps.fleetcam_insertvideoavailable"))
            {
                return new string[] { "sRecorderID", "dStartTime", "sType" };
            }
            else if (procedureName.Equals("gps.fleetcam_getlastvideoendtime"))
            {
                // Spelled with different casing from the other cursor names above.
                return new string[] { "cMyCursor", "sRecorderID" };
            }
            else
            {
                // The fallback for every unmatched name. Its five slots must still line up with
                // the default types below and with the ReturnValue-first default directions.
                return new string[] { "returnValue", "ndvreventid", "nCam", "sPath", "sPreviewPath" };
            }
        }

        /// <summary>
        /// Gets the types of parameters for procedure.
        /// </summary>
        /// <param name="procedureName">Name of the procedure.</param>
        private OracleDbType[] GetParameterTypesForProcedure(string procedureName)
        {
            // Each array here must have the same length and order as the names array for the same
            // procedure, because all the arrays are joined by index.
            if (procedureName.Equals("GPS.FLEETCAM_REVIEWLIVESTREAM"))
            {
                return new OracleDbType[] { OracleDbType.RefCursor, OracleDbType.Varchar2 };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_HISREVIEWLIVESTREAM"))
            {
                return new OracleDbType[] { OracleDbType.RefCursor, OracleDbType.Varchar2 };
            }
            else if (procedureName.Equals("GPS.fleetcam_reviewlastlog"))
            {
                return new OracleDbType[] { OracleDbType.RefCursor, OracleDbType.Varchar2 };
            }
            else if (procedureName.Equals("gps.fleetcam_markhiscam"))
            {
                // Integers for this and other procedures are sent as Decimal, Oracle's NUMBER
                // mapping, rather than Int32.
                return new OracleDbType[] { OracleDbType.Decimal };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_INSERTSTREAMURL"))
            {
                return new OracleDbType[] { OracleDbType.Varchar2, OracleDbType.Decimal, OracleDbType.Decimal, OracleDbType.Varchar2 };
            }
            else if(procedureName.Equals("GPS.FLEETCAM_HISINSERTSTREAMURL"))
            {
                return new OracleDbType[] { OracleDbType.Varchar2, OracleDbType.Decimal, OracleDbType.Decimal, OracleDbType.Varchar2 };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_INSERTLOG"))
            {
                // Coordinates are sent as Double, while speed and direction are sent as Decimal.
                return new OracleDbType[] { OracleDbType.Varchar2, OracleDbType.Date, OracleDbType.Double, OracleDbType.Double, OracleDbType.Decimal, OracleDbType.Decimal };
            }
            else if (procedureName.Equals("GPS.fleetcam_insertdvrstorage"))
            {
                return new OracleDbType[] { OracleDbType.Varchar2, OracleDbType.Decimal, OracleDbType.Decimal, OracleDbType.Date };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_INSERTEVENTLOG"))
            {
                return new OracleDbType[] { OracleDbType.Varchar2, OracleDbType.Decimal, OracleDbType.Date, OracleDbType.Double, OracleDbType.Double, OracleDbType.Decimal, OracleDbType.Decimal };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_INSERTIMAGELOG2"))
            {
                return new OracleDbType[] { OracleDbType.Varchar2, OracleDbType.Decimal,OracleDbType.Varchar2, OracleDbType.Decimal, OracleDbType.Decimal, OracleDbType.Date, OracleDbType.Double, OracleDbType.Double, OracleDbType.Double,  OracleDbType.Double, OracleDbType.Varchar2};
            }
            else if (procedureName.Equals("GPS.FLEETCAM_INSERTEVENTHEADER"))
            {
                // dStart and dStop are Varchar2, not Date, which is why CreateOracleCommand
                // formats those two DateTime values as text for this procedure.
                return new OracleDbType[] { OracleDbType.Int32, OracleDbType.Varchar2, OracleDbType.Varchar2, OracleDbType.Decimal, OracleDbType.Decimal, OracleDbType.Decimal, OracleDbType.Decimal, OracleDbType.Varchar2, OracleDbType.Varchar2 };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_REVIEWEVENTSNOPATH"))
            {
                return new OracleDbType[] { OracleDbType.RefCursor, OracleDbType.Varchar2 };
            }
            else if (procedureName.Equals("GPS.web_insert_camhis_request"))
            {
                // Fifteen types to match the fifteen names; only the user id and the two time
                // strings are Varchar2.
                return new OracleDbType[] { OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Varchar2, OracleDbType.Int32, OracleDbType.Varchar2, OracleDbType.Varchar2, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32 };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_SAVEVIDEO"))
            {
                return new OracleDbType[] { OracleDbType.Int32 };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_CLEANUP"))
            {
                return new OracleDbType[] { OracleDbType.Int32 };
            }
            else if (procedureName.Equals("GPS.FLEETCAM_CHECKSAVE"))
            {
                return new OracleDbType[] { OracleDbType.Int32, OracleDbType.Int32 };
            }
            else if (procedureName.Equals("GPS.fleetcam_inserttimeframe"))
            {
                // Branch order does not matter, because every key is distinct; this table lists
                // two procedures in a different order from the names table.
                return new OracleDbType[] {OracleDbType.Decimal, OracleDbType.Varchar2, OracleDbType.Date, OracleDbType.Date, OracleDbType.Decimal};
            }
            else if (procedureName.Equals("gps.fleetcam_insertvideoavailable"))
            {
                return new OracleDbType[] { OracleDbType.Varchar2, OracleDbType.Date, OracleDbType.Varchar2};
            }
            else if (procedureName.Equals("gps.fleetcam_insertdvrstoragetype"))
            {
                return new OracleDbType[] { OracleDbType.Decimal, OracleDbType.Varchar2 };
            }
            else if (procedureName.Equals("gps.fleetcam_getlastvideoendtime"))
            {
                return new OracleDbType[] { OracleDbType.RefCursor, OracleDbType.Varchar2 };
            }
            else
            {
                // Default types for unmatched names, paired with the default names.
                return new OracleDbType[] { OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Decimal, OracleDbType.Varchar2, OracleDbType.Varchar2};
            }
        }

        /// <summary>
        /// Gets the directions for procedure.
        /// </summary>
        /// <param name="procedureName">Name of the procedure.</param>
        /// <param name="length">The length.</param>
        private ParameterDirection[] GetDirectionForProcedure(string procedureName, int length)
        {
            // Sized by the caller's value count, not the names count. The branches that fill this
            // array can leave it shorter or longer than the names table if the counts differ.
            ParameterDirection[] returnValue = new ParameterDirection[length];
            // Cursor procedures get a fixed two-entry array whatever length is, so a caller
            // passing three values still gets only two directions.
            if ((procedureName.Equals("GPS.FLEETCAM_REVIEWLIVESTREAM") ||
                procedureName.Equals("GPS.fleetcam_reviewlastlog") ||
                procedureName.Equals("GPS.FLEETCAM_HISREVIEWLIVESTREAM") ||
                procedureName.Equals("gps.fleetcam_getlastvideoendtime")) ||
                procedureName.Equals("GPS.FLEETCAM_REVIEWEVENTSNOPATH"))
            {
                // The cursor slot is InputOutput so that ODP.NET returns the opened cursor for
                // Dapper to read.
                return new ParameterDirection[] { ParameterDirection.InputOutput, ParameterDirection.Input };
            }
            else if ((procedureName.Equals("GPS.FLEETCAM_CLEANUP") || 
                      procedureName.Equals("gps.fleetcam_markhiscam")|| 
                      procedureName.Equals("GPS.FLEETCAM_HISINSERTSTREAMURL") || 
                      procedureName.Equals("GPS.FLEETCAM_INSERTSTREAMURL") ||
                      procedureName.Equals("gps.fleetcam_insertvideoavailable") || 
                      procedureName.Equals("GPS.FLEETCAM_INSERTLOG") || 
                      procedureName.Equals("GPS.FLEETCAM_INSERTEVENTLOG") || 
                      procedureName.Equals("GPS.fleetcam_insertdvrstorage")||
                      procedureName.Equals("gps.fleetcam_insertdvrstoragetype"))||
                      procedureName.Equals("GPS.FLEETCAM_INSERTIMAGELOG2"))
            {
                // Every slot is an input for these procedures; none of them return a value through
                // a parameter.
                for (int i = 0; i < length; i++)
                {
                    returnValue[i] = ParameterDirection.Input;
                }
                return returnValue;
            }
            else
            {
                // Every other procedure, including the default, gets ReturnValue at index 0. With
                // zero values, indexing slot 0 throws IndexOutOfRangeException, which the calling
                // overload catches. For example, 15 values for GPS.web_insert_camhis_request give
                // ReturnValue followed by 14 Input entries.
                returnValue[0] = ParameterDirection.ReturnValue;
                // Slots from index 1 up to the value count are inputs.
                for (int i = 1; i < length; i++)
                {
                    returnValue[i] = ParameterDirection.Input;
                }
                    return returnValue;
            }
            
        }


        /// <summary>
        /// Builds a stored-procedure command on the current connection from arrays joined by index.
        /// The caller owns the returned command and disposes it, as both callers do with a using
        /// declaration.
        /// </summary>
        private OracleCommand CreateOracleCommand(string procedureName, string[] names, OracleDbType[] types, ParameterDirection[] directions, object[] values)
        {
            // The command reads the connection when it is built, so any reconnect has to happen
            // before this call.
            OracleCommand returnValue = new OracleCommand(procedureName, getConnection());
            returnValue.CommandType = CommandType.StoredProcedure;
            // OracleCommand binds parameters by position unless BindByName is set, which it is not
            // here. The order of the names array is therefore what pairs values with the
            // procedure's arguments.
            for (int i = 0; i < names.Length; i++)
            {
                // Name, type and direction come from the same index; a type or direction array
                // shorter than names throws IndexOutOfRangeException.
                OracleParameter paramater = new OracleParameter(names[i], types[i], directions[i]);
                // Null values leave Value unset, which is how the return-value slot, passed as
                // null, gets no input.
                if (values[i] != null)
                {
                    //Converts date to Oracle Date
                    if (procedureName.Equals("GPS.FLEETCAM_INSERTEVENTHEADER"))
                    {
                        // Only these two names in this one procedure are converted; DateTime
                        // values sent to any other procedure keep their own type.
                        if (names[i].Equals("dStart") || names[i].Equals("dStop"))
                        {
                            // Produces month-day-year text with a 24-hour clock, for the Varchar2
                            // slots declared in the types table. A value that is not a DateTime
                            // throws InvalidCastException here.
                            paramater.Value = ((DateTime)values[i]).ToString("MM-dd-yyyy HH:mm:ss");
                        }
                        else paramater.Value = values[i];
                    }
                    else paramater.Value = values[i];
                }

                // Parameters are added in array order, which is the order positional binding uses.
                returnValue.Parameters.Add(paramater);
            }
            return returnValue;
        }
    }


}
