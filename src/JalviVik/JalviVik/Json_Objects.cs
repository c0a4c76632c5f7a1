/*
 * Holds plain data in classes whose public properties just read and write private fields, with no
 * checks or conversions. The nesting runs one way: Json_RootObject holds a Json_State,
 * Json_RootObjectDouble holds a Json_StateDouble, and Json_All_List holds a list of Json_All.
 */
using System;
using System.Collections.Generic;

namespace JalviVik
{
    /// <summary>
    /// Any string fits toggleOnOff, since nothing limits it to set values.
    /// </summary>
    public class Json_Basic
    {
        private Int32 valAbsolute;
        public Int32 valueAbsolute { get { return valAbsolute; } set { valAbsolute = value; } }

        private string togOnOff;
        public string toggleOnOff { get { return togOnOff; } set { togOnOff = value; } }

    }

    public class Json_Double
    {
        private Double valAbsolute;
        public Double valueAbsolute { get { return valAbsolute; } set { valAbsolute = value; } }

    }

    public class Json_All
    {
        private String idValue;
        public String id { get { return idValue; } set { idValue = value; } }

        private String desc;
        public String description { get { return desc; } set { desc = value; } }

        private String chnType;
        public String channelType { get { return chnType; } set { chnType = value; } }

        private String chPermission;
        public String channelPermission { get { return chPermission; } set { chPermission = value; } }

        private String dType;
        public String dataType { get { return dType; } set { dType = value; } }
    }



    /// <summary>
    /// value is backed by cel and fahrenheit by far, and neither is worked out from the other, so
    /// setting one leaves the other as it was.
    /// </summary>
    public class Json_RootObjectDiscrete
    {
        private Double cel;
        public Double value { get { return cel; } set { cel = value; } }

        private Double far;
        public Double fahrenheit { get { return far; } set { far = value; } }
    }

    /// <summary>
    /// All three members are strings, so on and action hold text rather than booleans, and any
    /// member left unset stays null.
    /// </summary>
    public class Json_State
    {
        private String val;
        public String value { get { return val; } set { val = value; } }

        private String onState;
        public string on { get { return onState; } set { onState = value; } }

        private String act;
        public string action { get { return act; } set { act = value; } }
    }

    public class Json_StateDouble
    {
        private Double val;
        public Double value { get { return val; } set { val = value; } }
    }

    public class Json_RootObject
    {
        private Json_State stateValue;
        public Json_State state { get { return stateValue; } set { stateValue = value; } }

        private string modifiedby;
        public string modifiedBy { get { return modifiedby; } set { modifiedby = value; } }
    }

    /// <summary>
    /// Has the same shape as Json_RootObject, but state holds a numeric value that reads 0.0 until
    /// it is set.
    /// </summary>
    public class Json_RootObjectDouble
    {
        private Json_StateDouble stateValue;
        public Json_StateDouble state { get { return stateValue; } set { stateValue = value; } }
        private string modifiedby;
        public string modifiedBy { get { return modifiedby; } set { modifiedby = value; } }
    }


    public class Json_All_List
    {
        /// <summary>
        /// No list is made here, so any stays null until one is assigned.
        /// </summary>
        private List<Json_All> jsAll;
        public List<Json_All> any { get { return jsAll; } set { jsAll = value; } }
    }
}
