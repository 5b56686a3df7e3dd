using System.Configuration;

namespace MideRio
{
    public class ConMES
    {
        // App.config 의 MES 연결 문자열
        public string GetConnectionString()
        {
            return ConfigurationManager.ConnectionStrings["MES"].ConnectionString;
        }
    }
}
