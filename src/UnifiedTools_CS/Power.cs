namespace UnifiedTools_CS
{
    /// <summary>
    /// Power messages IDs
    /// </summary>
    public enum T_POWER : int
    {
        M_BASE_B_POWER_OFF = 0x01,
        M_BASE_B_WLAN_ONOFF,
        M_BATTERY_REQ_AVG_TIME_TO_EMPTY,			// get calculated time to empty
        M_BATTERY_AVG_TIME_TO_EMPTY,
        M_BATTERY_REQ_REMAINING_CAPACITY,			// get Battery remaining capacity
        M_BATTERY_REMAINING_CAPACITY,
        M_BATTERY_REQ_RELATIVE_CHARGE_STATE,		// get battery relative charge state
        M_BATTERY_RELATIVE_CHARGE_STATE,
        M_BATTERY_REQ_TIME_TO_EMPTY,				// get battery time to empty
        M_BATTERY_TIME_TO_EMPTY,
        M_BATTERY_REQ_TEMPERATURE,					// get battery temperature
        M_BATTERY_TEMPERATURE,
        M_BATTERY_REQ_VOLTAGE,						// get battery voltage
        M_BATTERY_VOLTAGE,
        M_BATTERY_REQ_CURRENT,						// get battery current
        M_BATTERY_CURRENT,
        M_BATTERY_REQ_AVG_CURRENT,					// get battery average current
        M_BATTERY_AVG_CURRENT,

        M_BATTERY_REQ_STATUS = 23,					// get battery status
        M_BATTERY_STATUS,
        M_BATTERY_REQ_CYCLE_COUNT,					// get battery cycle count
        M_BATTERY_CYCLE_COUNT,
        M_BATTERY_REQ_DESIGN_CAPACITY,				// get battery design capacity
        M_BATTERY_DESIGN_CAPACITY,
        M_BATTERY_REQ_DESIGN_VOLTAGE,				// get battery design voltage
        M_BATTERY_DESIGN_VOLTAGE,
        M_BATTERY_REQ_MANUFACURER_DATE,				// get battery manufacturer date
        M_BATTERY_MANUFACURER_DATE,
        M_BATTERY_REQ_SERIALNUMBER,					// get battery serial number
        M_BATTERY_SERIALNUMBER,

        M_FS_SHUTDOWN,
        M_SOM_SHUTDOWN,

        M_BATTERIES_AVG_TIME_TO_EMPTY,
        M_BATTERIES_RELATIVE_CHARGE_STATE,
        M_BATTERIES_STATUS,
        M_BATTERY_SET_CHARGE,
        M_BATTERY_ALARM,

        M_GET_POWER_ONBOARD_STATUS,
        M_POWER_ONBOARD_STATUS,

        M_TEMP_POWERDOWN_1MIN,

        M_REQ_FAST_SHUTDOWN_SAFE,
        M_RESP_FAST_SHUTDOWN_SAFE,

        M_SET_RFID_ON_OFF = 48, // true - enable RFID | false - disable RFID

        M_GET_BASE_BOARD_TEMP,
        M_BASE_BOARD_TEMP,
    };

    public enum T_SHUTDOWN_SOURCE : int
    {
        /// <summary>
        /// press power button pressed - unit completed power down
        /// </summary>
        SHUTDOWN_SOURCE_POWER_BTN = 0,
        /// <summary>
        /// battery empty - unit completed power down
        /// </summary>
        SHUTDOWN_SOURCE_BATT_EMPTY = 1,
        /// <summary>
        /// undefined shutdown source
        /// </summary>
        SHUTDOWN_SOURCE_NONE = 2,
        /// <summary>
        /// power down due to elevated tempreatures  
        /// </summary>
        SHUTDOWN_SOURCE_TEMPHIGH = 3
    }
}
