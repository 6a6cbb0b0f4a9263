/*
 * Serves the SSAS connector's QVX requests: it hands out one shared connection object and answers
 * JSON requests chosen by method name. Each request casts the given connection to
 * QvSSASConnection, fills its connection string when empty, reads userid and password from
 * MParameters, then dispatches to a handler. The handlers for catalogs, cubes, cube containers and
 * members first call verifyCredentials, which succeeds only when GetCatalogs returns at least one
 * catalog. They then return either a data-contract payload or an error Message. The response is
 * serialized to JSON, and exceptions raised during dispatch or serialization become an error
 * Message.
 */
using System;
using System.Collections.Generic;
using QlikView.Qvx.QvxLibrary;
using System.Runtime.Serialization;
using static SSASConnector.Cube;
using SSASConnector.Helpers;

namespace SSASConnector
{
    internal class QvSSASServer : QvxServer
    {
        /// <summary>
        /// Created on the first CreateConnection call and returned on every later one, so all
        /// requests on this server share its state, including its connection string.
        /// </summary>
        private QvSSASConnection qvSSASConnection;

        public override QvxConnection CreateConnection()
        {
            if (qvSSASConnection == null)
            {
                qvSSASConnection = new QvSSASConnection();

            }
            return qvSSASConnection;
        }

        public override string CreateConnectionString()
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "CreateConnectionString()" + "Server=localhost");
            // The value is fixed and does not depend on any parameter.
            return "Server=localhost";
        }

        public override string CreateSelectStatement()
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "CreateSelect " + base.CreateSelectStatement());
            // The base statement is requested twice, once for the log and once for the return
            // value.
            return base.CreateSelectStatement();
        }
        /// <summary>
        /// The field initializer runs when the server object is built, so the value is that
        /// construction time as a long time string, which each request logs.
        /// </summary>
        public string createTime = DateTime.Now.ToLongTimeString();


        /// <summary>
        /// Dispatches one JSON request by method name. userParameters is indexed by position
        /// without a length check, so a call with too few parameters throws
        /// IndexOutOfRangeException, which is caught below and answered as an error with its
        /// message.
        /// </summary>
        public override string HandleJsonRequest(string method, string[] userParameters, QvxConnection qvxConnection)
        {
            QlikHelper.SetCulture("en-us");
            

            QvDataContractResponse response;

            // Parse json-request and get parameters
            QvSSASConnection connection = ConfigureConnection(qvxConnection);

            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Method:" + method );
            QlikHelper.QlikLog("Server created: " + createTime);

            string userid;
            // TryGetValue leaves userid null when the key is absent, and the null is passed on to
            // the handlers.
            connection.MParameters.TryGetValue("userid", out userid);
            string password;
            connection.MParameters.TryGetValue("password", out password);
            // Logs every connection parameter except the password, whose value is masked.
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "connection: " + MparametersToString(connection));
            QlikHelper.QlikLog("HandleJsonRequest " + DateTime.Now.ToLongTimeString() + " Init: " + connection.initTime + " created: " + connection.createTime);
            try
            {
                // Parameter positions: getCubes takes the catalog; getCubeContainer takes catalog
                // and cube; getMembers takes catalog, cube and dimension id; testConnection takes
                // user, password, host and authentication type name; getConnectionParameter takes
                // the parameter name.
                switch (method)
                {
                    case "getInfo":
                        response = this.getInfo(connection);
                        break;
                    case "getCatalogs":
                        response = this.getCatalogs(userid, password, connection);
                        break;
                    case "getCubes":
                        response = this.getCubes(userid, password, connection, userParameters[0]);
                        break;
                    case "getCubeContainer":
                        response = this.getCubeContainer(userid, password, connection,
                            userParameters[0], userParameters[1]);
                        break;
                    case "getMembers":
                        response = this.getMembers(userid, password, connection, userParameters[0],
                            userParameters[1], userParameters[2]);
                        break;
                    case "testConnection":
                        response = this.testConnection(userParameters[0], userParameters[1], userParameters[2], userParameters[3], connection);
                        break;
                    case "getConnectionParameter":
                        response = this.getConnectionParameter(connection, userParameters[0]);
                        break;
                    default:
                        // An unknown method gets an Info with a message but no "Error" type, and
                        // it is serialized like any success.
                        response = new Info()
                        {
                            qMessage = "Unknown command"
                        };
                        break;
                }
                // Serialization is inside the try, so a failure here is also answered as an error
                // Message.
                return QvxServer.ToJson(response);
            }
            catch (Exception ex)
            {
                QlikHelper.QlikLog("Request error, exception: " + ex.Message);
                // Every exception from the dispatch ends here and is answered as an error that
                // carries its message, so the caller sees why the request failed.
                return QvxServer.ToJson(new Message()
                {
                    qMessage = ex.Message,
                    type = "Error"
                });
            }
        }


        public VerifyCredentialsResult verifyCredentials(string username, string password,
            QvSSASConnection connection)
        {
            // Starts as a failure, and only a non-null, non-empty catalog list replaces it. The
            // check goes through the connection's own connection string and does not read username
            // or password. On an exception the message becomes "Credentials Invalid! - Error : "
            // followed by the exception text.
            VerifyCredentialsResult result = new VerifyCredentialsResult(false, "Credentials Invalid!");
            try
            {
                List<InterfaceBaseType.Item> catalogs = connection.GetCatalogs();
                if (catalogs != null && catalogs.Count > 0)
                    return new VerifyCredentialsResult(true, "Credentials OK!");
            }
            catch (Exception ex)
            {
                QlikHelper.QlikLog("Access error, exception: " + ex.Message);
                result.message = result.message + " - Error : " + ex.Message;
            }
            return result;
        }



        /// <summary>
        /// Each response wrapper adds one DataMember that carries its payload next to the base
        /// response fields.
        /// </summary>
        [DataContract]
        public class QvDataContractCubeContainer : QvDataContractResponse
        {
            [DataMember]
            public Cube.CubeContainer cubeContainer { get; set; }
        }

        [DataContract]
        public class QvDataContractDimensionMembers : QvDataContractResponse
        {
            [DataMember]
            public List<Cube.Member> dimensionMembers { get; set; }
        }

        [DataContract]
        public class QvDataContractCatalogs : QvDataContractResponse
        {
            [DataMember]
            public List<InterfaceBaseType.Item> catalogs { get; set; }
        }

        [DataContract]
        public class QvDataContractCubes : QvDataContractResponse
        {
            [DataMember]
            public List<InterfaceBaseType.Item> cubes { get; set; }
        }

        /// <summary>
        /// Adds a type field to Info, which the handlers set to "Error" for failures.
        /// </summary>
        [DataContract]
        internal class Message : Info
        {
            [DataMember]
            public string type { get; set; }
        }

        /// <summary>
        /// testConnection returns this object directly as its response, and the handlers read
        /// access to decide whether to go on.
        /// </summary>
        [DataContract]
        internal class VerifyCredentialsResult : QvDataContractResponse
        {
            public VerifyCredentialsResult(bool access, string message)
            {
                this.access = access;
                this.message = message;
            }

            [DataMember]
            public bool access { get; set; }

            [DataMember]
            public string message { get; set; }

            public VerifyCredentialsResult()
            {
            }
        }


        /// <summary>
        /// Reports the connection's own creation and init times and makes no call to the server.
        /// </summary>
        public QvDataContractResponse getInfo(QvSSASConnection connection)
        {
            return new Info()
            {
                qMessage = "Connector for SSAS. Created: " + connection.createTime + " init: " + connection.initTime 
            };
        }

        public QvDataContractResponse getConnectionParameter(QvSSASConnection connection, string parameterName)
        {
            string parameterValue = null;
            // The comparison ignores case, so "Password" or "PASSWORD" is refused too. A null name
            // throws here, and HandleJsonRequest turns that into an error response.
            if (parameterName.Equals("password", StringComparison.OrdinalIgnoreCase))
            {
                parameterValue = "Password can't be retrieved only set";
            }
            else
            {
                try
                {
                    // Any exception from the lookup is treated as a missing name and answered with
                    // "Not found, check name" instead of an error.
                    parameterValue = QlikHelper.GetMParameterValue(connection, parameterName);
                }
                catch
                {
                    QlikHelper.QlikError("Failed to find " + parameterName + " in connection");
                    parameterValue = "Not found, check name";
                }

            }
            return new Info()
            {
                qMessage = parameterValue
            };
        }

        public QvDataContractResponse getCatalogs(string username, string password, QvSSASConnection connection)
        {
            VerifyCredentialsResult result = verifyCredentials(username, password,  connection);
            if (result.access)
            {
                // The catalogs are fetched a second time here, after verifyCredentials has already
                // fetched them once to test access.
                List<InterfaceBaseType.Item> catalogs = connection.GetCatalogs();
                if (catalogs.Count == 0)
                    return new Message()
                    {
                        qMessage = "No catalog, check datasource",
                        type = "Error"
                    };
                else
                    return new QvDataContractCatalogs()
                    {
                        catalogs = catalogs
                    };
            }
            return new Message()
                    {
                        qMessage = result.message,
                        type = "Error"
                    };
        }

        public QvDataContractResponse getCubes(string username, string password, QvSSASConnection connection, string catalogName)
        {
            QlikHelper.QlikLog("getCubes, catalog " + catalogName);
            VerifyCredentialsResult result = verifyCredentials(username, password, connection);
            if (result.access)
            {
                // If GetCubes returns null, Count throws, and HandleJsonRequest answers with the
                // error.
                List<InterfaceBaseType.Item> cubes = connection.GetCubes(catalogName);
                // An empty but non-null list is reported as an error Message, not as an empty
                // cubes payload.
                if (cubes.Count == 0)
                    return new Message()
                    {
                        qMessage = "No cubes, check datasource",
                        type = "Error"
                    };
                return new QvDataContractCubes()
                {
                    cubes = cubes
                };
            }
            return new Message()
            {
                qMessage = result.message,
                type = "Error"
            };
        }

        public QvDataContractResponse getCubeContainer(string username, string password, QvSSASConnection connection, string catalogName, string cubeName)
        {
            VerifyCredentialsResult result = verifyCredentials(username, password, connection);
            if (result.access)
            {
                QlikHelper.QlikLog("getCubeContainer, catalog, cube: " + catalogName + " " + cubeName);

                // If GetCubeContainer returns null, reading its dimensions in the log below
                // throws, and the request is answered as an error.
                CubeContainer container = connection.GetCubeContainer(catalogName, cubeName);
                // A null collection is logged without a count, so a null dimensions collection
                // reaches the check below.
                QlikHelper.QlikLog("Got Cube container, catalog, cube: " + catalogName + " " + cubeName + " dims: " +
                    container.dimensions?.Count + " measures: " + container.measures?.Count + " kpi: " +container.kPIs?.Count);

                // Only null dimensions are rejected. Null measures or kPIs pass through in the
                // container as they are.
                if (container.dimensions == null)
                    return new Message()
                    {
                        qMessage = "No cubes, check datasource",
                        type = "Error"
                    };
                return new QvDataContractCubeContainer()
                {
                    cubeContainer = container
                };

            }
            return new Message()
            {
                qMessage = result.message,
                type = "Error"
            };
        }

        public QvDataContractResponse getMembers(string username, string password, QvSSASConnection connection,
                string catalogName, string cubeName, string dimensionID)
        {
            QlikHelper.QlikLog("getMembers for dimension:" + dimensionID);
            VerifyCredentialsResult result = verifyCredentials(username, password, connection);
            if (result.access)
            {
                // Unlike catalogs and cubes, the member list is returned without an emptiness
                // check, so an empty or null list is sent as the payload.
                List<Member> members = connection.GetMembers(catalogName, cubeName, dimensionID);
                return new QvDataContractDimensionMembers()
                {
                    dimensionMembers = members
                };
            }
            return new Message()
            {
                qMessage = result.message,
                type = "Error"
            };
        }

        public QvDataContractResponse testConnection(string username, string password, string host,
            string authenticationTypeString, QvSSASConnection connection)
        {
            // Enum.Parse matches names case-sensitively and throws ArgumentException for an
            // unknown name, which HandleJsonRequest answers as an error.
            CubeHelper.AuthenticationType authenticationType =
               (CubeHelper.AuthenticationType)Enum.Parse(typeof(CubeHelper.AuthenticationType), authenticationTypeString);
            // Overwrites the connection string on the shared connection. Because
            // ConfigureConnection keeps any non-empty string, later requests keep using these test
            // settings.
            connection.connectionString = CubeHelper.ConnectionString(host, username, password, authenticationType, 5000);

            return verifyCredentials(username, password, connection);
  
        }

        /// <summary>
        /// Builds a log string from KeyValuePair.ToString, for example "[host, server1] | password
        /// is hidden  | ". The result ends with a trailing separator.
        /// </summary>
        private string MparametersToString(QvxConnection connection)
        {
            string parameters = "";
            foreach (KeyValuePair<string, string> item in connection.MParameters)
            {
                if (item.Key.Equals("password", StringComparison.OrdinalIgnoreCase))
                {
                    parameters = parameters + "password is hidden  | ";
                }
                else
                {
                    parameters = parameters + item.ToString() + " | ";
                }
            }
            return parameters;
        }

        /// <summary>
        /// Called before the try block in HandleJsonRequest, so an invalid cast or a null
        /// connectionString throws out of the request instead of becoming an error response.
        /// </summary>
        private QvSSASConnection ConfigureConnection(QvxConnection qvxConnection)
        {
            QvSSASConnection connection = (QvSSASConnection)qvxConnection;
            // Only an empty string triggers a rebuild from the connection's parameters, so the
            // connection string is built once and then reused.
            if (connection.connectionString.Equals(string.Empty))
            {
                connection.connectionString = CubeHelper.ConnectionString(qvxConnection);
            }

            return connection;
        }
    }
}
