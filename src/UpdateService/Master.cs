namespace UpdateService
{
    /// <summary>
    /// Denna klassen används i alla styrelektronik moduler.
    /// </summary>
    public enum ActiveModule { NotSet = 0, Baseboard, DrugEvent, ValveControl, Headboard, LegBoard, CompressorBoard, PulseBoard}
}
