namespace UpdateService
{
    //Används vid consoll snapshot
    public enum SizeUnit
    {
        /// <summary>
        /// Values rise by one per unit step, so n fits as the exponent in 1024^n: MB = 2 →
        /// 1,048,576 bytes.
        /// </summary>
        B = 0,
        KB = 1,
        MB = 2, 
        GB = 3
    }
}
