namespace MiriVo.Pki.cert.common
{
    /// <summary>
    /// Trạng thái thực hiện hàm
    /// </summary>
    public class RespStatus
    {
        /// <summary>
        /// Thực hiện thành công
        /// </summary>
        public const int SUCCESS = 1;
        /// <summary>
        /// Thực hiện thất bại
        /// </summary>
        public const int ERROR = -1;
    }
}
