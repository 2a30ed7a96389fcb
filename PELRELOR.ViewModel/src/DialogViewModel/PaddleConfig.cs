using System;
using System.Web;

namespace PELRELOR.ViewModel.DialogViewModel
{
    public static class PaddleConfig
    {
        /// <summary>
        /// HSC URL — Sandbox 환경은 https://developer.paddle.com/ 의 Sandbox vendor 대시보드 →
        /// Checkout &gt; Checkout settings 에서 발급받아 확인. Sandbox 에서는 실제 카드 결제가 일어나지 않으며
        /// 테스트 카드 번호는 Paddle 공식 문서 (Test Cards) 기준이다.
        /// </summary>
        private const string HSC_SANDBOX = "https://sandbox-pay.paddle.io/hsc_XXXXXXXXXXXXXXXXXXXXXXXX";
        /// <summary>
        /// Selected over the sandbox URL whenever Env is Live.
        /// </summary>
        private const string HSC_LIVE    = "https://pay.paddle.io/hsc_LIVE_PLACEHOLDER";

        /// <summary>
        /// 현재 사용할 Paddle 환경. 개발·테스트 단계에서는 Sandbox, 실사용 배포용 패치에서는 Live 로
        /// 설정을 바꿔 컴파일 후 배포한다. 앱 인스톨러 자체는 Sandbox/Live 두 벌을 구분하지 않으며
        /// 상기 설정만 바꾸면 결제 동작이 달라진다. 서버 측 PADDLE_MODE 설정도 로컬과
        /// 서버가 항상 일치해야 confirm 단계에서 cross-mode 400 를 피할 수 있다.
        /// </summary>
        public static PaddleEnvironment Env => PaddleEnvironment.Live;

        /// <summary>현재 환경(Sandbox/Live)에서 사용할 Paddle HSC URL</summary>
        public static string HostedCheckoutUrl => Env == PaddleEnvironment.Live ? HSC_LIVE : HSC_SANDBOX;

        /// <summary>환경(Sandbox/Live) 별 price_id.</summary>
        public static string PriKrw500   => Env == PaddleEnvironment.Live ? PriLive.KRW_500   : PriSandbox.KRW_500;
        /// <summary>
        /// Every price accessor follows Env, so switching Env alone moves all links between
        /// environments.
        /// </summary>
        public static string PriKrw1000  => Env == PaddleEnvironment.Live ? PriLive.KRW_1000  : PriSandbox.KRW_1000;
        public static string PriKrw3000  => Env == PaddleEnvironment.Live ? PriLive.KRW_3000  : PriSandbox.KRW_3000;
        public static string PriKrw5000  => Env == PaddleEnvironment.Live ? PriLive.KRW_5000  : PriSandbox.KRW_5000;
        public static string PriKrw10000 => Env == PaddleEnvironment.Live ? PriLive.KRW_10000 : PriSandbox.KRW_10000;

        /// <summary>
        /// Live and sandbox price ids are kept apart because a price id only resolves in the
        /// environment it was created in.
        /// </summary>
        private static class PriLive
        {
            // price_id 는 Paddle 대시보드의 Product Catalog > Products > Prices 에서 각 가격에 대한
            // `pri_...` 값을 확인해 정확히 기입해 두어야 링크 정합성이 맞는다.
            public const string KRW_500   = "pri_PLACEHOLDER_KRW_500";
            public const string KRW_1000  = "pri_PLACEHOLDER_KRW_1000";
            public const string KRW_3000  = "pri_PLACEHOLDER_KRW_3000";
            public const string KRW_5000  = "pri_PLACEHOLDER_KRW_5000";
            public const string KRW_10000 = "pri_PLACEHOLDER_KRW_10000";
        }

        private static class PriSandbox
        {
            public const string KRW_500   = "pri_PLACEHOLDER_KRW_500";
            public const string KRW_1000  = "pri_PLACEHOLDER_KRW_1000";
            public const string KRW_3000  = "pri_PLACEHOLDER_KRW_3000";
            public const string KRW_5000  = "pri_SANDBOX_xxxxxxxxxxxxxxxxxxxxxxx";
            public const string KRW_10000 = "pri_SANDBOX_xxxxxxxxxxxxxxxxxxxxxxx";
        }

        /// <summary>지정한 price_id 로 Paddle HSC 결제 링크를 생성한다. 서버에 별도 세션 생성 요청을 보내지 않는다.</summary>
        public static string LinkFor(string priceId)
        {
            // Any query already on the hosted checkout URL is replaced, not merged, when Query is
            // assigned.
            var builder = new UriBuilder(HostedCheckoutUrl);
            // Parsing an empty string gives a writable collection whose ToString URL-encodes the
            // values, so the price id needs no manual escaping.
            var query = HttpUtility.ParseQueryString(string.Empty);
            query["price_id"] = priceId;
            builder.Query = query.ToString();
            return builder.ToString();
        }
    }
}
