namespace DorsaNia.mHome.Api
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// 서버단에서 문제 발생시 사용되는 예외처리
    /// </summary>
    [Serializable]
    public sealed class AuServerException : ApplicationException
    {
        /// <summary>
        /// 에러 코드
        /// </summary>
        private AuServerError m_errcode;

        /// <summary>
        /// 추가적인 에러 사항 관련 코드
        /// </summary>
        private int m_additionalcode;

        /// <summary>
        /// 에러 코드
        /// </summary>
        public AuServerError ErrorCode { get { return m_errcode; } }

        /// <summary>
        /// 추가적인 에러 코드
        /// </summary>
        public int ExtraErrorCode { get { return m_additionalcode; } }

        /// <summary>
        /// 기본 생성자
        /// </summary>
        /// <param name="cause">문제가 된 항목에 대한 설명</param>
        public AuServerException(string cause) : base(cause)
        {
        }

        /// <summary>
        /// 기본 생성자
        /// </summary>
        /// <param name="cause">문제가 된 항목에 대한 설명</param>
        public AuServerException(string cause, Exception ex) : base(cause, ex)
        {
        }

        /// <summary>
        /// 기본 생성자
        /// </summary>
        /// <param name="err">문제가 된 오류 코드</param>
        /// <param name="cause">문제가 된 항목에 대한 설명</param>
        public AuServerException(AuServerError err, string cause) : this(cause)
        {
            // Constructors taking only a cause leave ErrorCode at the enum's zero value.
            m_errcode = err;
            m_additionalcode = 0;
        }

        /// <summary>
        /// 기본 생성자
        /// </summary>
        /// <param name="err">문제가 된 오류 코드</param>
        /// <param name="cause">문제가 된 항목에 대한 설명</param>
        public AuServerException(AuServerError err, string cause, Exception ex) : this(cause, ex)
        {
            m_errcode = err;
            m_additionalcode = 0;
        }

        /// <summary>
        /// 기본 생성자
        /// </summary>
        /// <param name="errcode">문제가 된 오류 코드</param>
        /// <param name="extracode">추가적으로 문제가 된 오류 코드</param>
        /// <param name="cause">문제가 된 항목에 대한 설명</param>
        public AuServerException(AuServerError errcode, int extracode, string cause) : this(cause)
        {
            m_errcode = errcode;
            m_additionalcode = extracode;
        }


        /// <summary>
        /// 기본 생성자
        /// </summary>
        /// <param name="errcode">문제가 된 오류 코드</param>
        /// <param name="extracode">추가적으로 문제가 된 오류 코드</param>
        /// <param name="cause">문제가 된 항목에 대한 설명</param>
        public AuServerException(AuServerError errcode, int extracode, string cause, Exception ex) : this(cause, ex)
        {
            m_errcode = errcode;
            m_additionalcode = extracode;
        }

        /// <summary>
        /// 예외 객체 설명
        /// </summary>
        public override string ToString()
        {
            // An extra code of 0 is treated as "none" and left out. For example, (err, 5, ...)
            // prints both codes, while (err, 0, ...) prints only the error code.
            if (ExtraErrorCode == 0)
                return string.Format("Error Code: {0}\n{1}", ErrorCode, base.ToString());
            else
                return string.Format("Error Code: {0}, Additional Error Code: {1}\n{2}", ErrorCode, ExtraErrorCode, base.ToString());
        }

        /// <summary>
        /// 기본 생성자
        /// </summary>
        public AuServerException()
        {
        }

        /// <summary>
        /// serializable을 위한 constructor
        /// </summary>
        public AuServerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // If either value is missing or the wrong type, the fields keep their defaults (zero)
            // and the object is still built from the base data.
            try
            {
                // These key names must match the ones written in GetObjectData, or the codes come
                // back as their default values after deserialization.
                m_errcode = (AuServerError)info.GetValue("m_errcode", typeof(AuServerError));
                m_additionalcode = info.GetInt32("m_additionalcode");
            }
            catch
            {
            }
        }

        /// <summary>
        /// serializable을 위한 함수
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            try
            {
                // Writes the message, inner exception and stack trace first; the two codes are
                // added to the same info.
                base.GetObjectData(info, context);
                // Stored under the field names so the serialization constructor can read them back
                // by the same keys.
                info.AddValue("m_errcode", m_errcode);
                info.AddValue("m_additionalcode", m_additionalcode);
            }
            catch
            {
            }
        }
    }
}
