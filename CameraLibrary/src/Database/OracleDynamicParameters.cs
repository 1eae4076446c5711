/*
 * Holds Oracle-typed parameters for Dapper and puts them on an OracleCommand by position, in the
 * order Add was called. Callers add parameters in the order the procedure declares them. Dapper
 * then calls AddParameters while it builds the command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Oracle.ManagedDataAccess.Client;

namespace CameraLibrary.Database
{
    /// <summary>
    /// Dapper parameters carrying Oracle types. The procedures bind by position, so the
    /// parameters go on the command in the order they were added.
    /// </summary>
    public class OracleDynamicParameters : SqlMapper.IDynamicParameters
    {
        /// <summary>
        /// A list rather than a dictionary, so insertion order is kept and a repeated name stays a
        /// separate positional entry.
        /// </summary>
        private readonly List<(string name, object value, OracleDbType? dbType, ParameterDirection? direction)> parameters = new List<(string, object, OracleDbType?, ParameterDirection?)>();

        public void Add(string name, object value = null, OracleDbType? dbType = null, ParameterDirection? direction = null)
        {
            parameters.Add((name, value, dbType, direction));
        }

        public void AddParameters(IDbCommand command, SqlMapper.Identity identity)
        {
            // Any other command type gets no parameters at all.
            var oracleCommand = command as OracleCommand;
            if (oracleCommand != null)
            {
                // With positional binding the names here only label the parameters and need not
                // match the procedure's own.
                oracleCommand.BindByName = false;
                foreach (var (name, value, dbType, direction) in parameters)
                {
                    // A null value is sent as DBNull.Value, which is SQL NULL. A missing direction
                    // means Input.
                    var parameter = new OracleParameter { ParameterName = name, Value = value ?? DBNull.Value, Direction = direction ?? ParameterDirection.Input };
                    // Without a type, the provider infers one from the value.
                    if (dbType.HasValue)
                    {
                        parameter.OracleDbType = dbType.Value;
                    }
                    oracleCommand.Parameters.Add(parameter);
                }
            }
        }
    }
}
