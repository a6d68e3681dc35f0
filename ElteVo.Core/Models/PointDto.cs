namespace ElteVo.Core.Models
{
    /// <summary>
    /// A point in image pixels; a class, so callers can shift X and Y in place.
    /// </summary>
    public class PointDto
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
