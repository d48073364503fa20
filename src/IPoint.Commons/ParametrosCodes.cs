namespace IPoint.Commons.Properties
{
    //claves de los parámetros que el POS entrega al firmador
    public static class ParametrosCodes
    {
        public const string FE_USUARIO = "FE_USUARIO";
        public const string FE_CONTRASEÑA = "FE_CONTRASEÑA";
        public const string FE_PATH_FIRMADOR = "FE_PATH_FIRMADOR";
        public const string FE_TIMEOUT_PING = "FE_TIMEOUT_PING";
        public const string FE_TIMEOUT_FACTURACION = "FE_TIMEOUT_FACTURACION";
        public const string FE_RECARGO_FACTURA_COMO_ITEM = "FE_RECARGO_FACTURA_COMO_ITEM";
        //direcciones separadas por coma para verificar la conexión a internet
        public const string FE_IPS_PING = "FE_IPS_PING";
    }
}
