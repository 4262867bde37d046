using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using CloudStorageService.ObvoRia;

namespace CloudStoragePicker.ObvoRia
{
	/// <summary>
	/// Status of a send; ZS_SKIP and ZS_CONNECT_FAIL both cover quota or unhandled exceptions.
	/// </summary>
	enum ZSStatus
	{
		ZS_NONE, // 발송 준비중
		ZS_SUCCESS, // 발송 완료
		ZS_CANCEL, // 취소(전송실패)
		ZS_SKIP, // 전송 실패 (quota, unhandled 익셉션)
		ZS_UNCONFIRMED, // 가입 승인 (가입 미완료)
		ZS_FAIL, // 메일 발송 실패
		ZS_CONNECT_FAIL, // 전송 실패 (quota, unhandled 익셉션)
	};

}
