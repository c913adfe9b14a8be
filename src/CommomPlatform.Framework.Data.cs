/*
 * Plain data holders for database calls: a named value with an input or output direction, an empty
 * marker attribute, and an internal name-and-mode pair for a stored procedure parameter.
 */
using System;
namespace CaltaRix.Framework.Data {
    public class Parameter {
        private string name;
        private object value;
        private Direction parameterDirection;
        /// <summary>
        /// Sets the direction to Input; use the three-argument constructor to get Output.
        /// </summary>
        public Parameter(string name, object value) {
        this.Name = name;
        this.Value = value;
        this.ParameterDirection = Direction.Input;
        }
        public Parameter(string name, object value, Direction parameterDirection) {
        this.Name = name;
        this.Value = value;
        this.ParameterDirection = parameterDirection;
        }
        public string Name {
            get {return name;}
            set {name = value;}
        }
        public object Value {
            get {return value;}
            set {this.value = value;}
        }
        public Direction ParameterDirection {
            get {return parameterDirection;}
            set {parameterDirection = value;}
        }
        public enum Direction {Input, Output};
    }
}
namespace CaltaRix.Framework.Data {
    /// <summary>
    /// Has no members of its own, so it carries no data and serves only as a marker where it is
    /// applied.
    /// </summary>
    public class PrimaryKey : Attribute {
    }
}
namespace CaltaRix.Framework.Data {
    internal class StoredProcedureParameter {
        private string parametername;
        private string parametermode;
        /// <summary>
        /// Both strings are stored as given, with no checks, so either may be null.
        /// </summary>
        public string PARAMETER_NAME {
            get {return parametername;}
            set {parametername = value;}
        }
        public string PARAMETER_MODE {
            get {return parametermode;}
            set {parametermode = value;}
        }
    }
}
