/*
 * Picks speech-bubble text for the pets from the current SpriteAtlas.Season: a random idle line, a
 * two-speaker exchange, or an awake/asleep pair. Idle mixes seasonal and everyday lines, while
 * Pair and SleepingPair return fixed tuples chosen by season.
 */
namespace FileNyamNyam;

public static class SeasonalLines
{
    private static readonly string[] normal =
    [
        "산책 중~","같이 걷자!","여기 좋다♪","오늘도 냠냠!","놀아줘~","심심해…","나랑 놀자!","뭐 하고 있어?","오늘은 어디로 가볼까?","종종종… 바쁘다 바빠!","나 지금 순찰 중이야.","방금 나 봤지?","여기 내 발자국 남겨야지.","일하는 거 구경해도 돼?","나도 열심히 걷고 있어!","간식 생각하면서 걷는 중…","할 일 끝나면 나랑 놀자.","그냥 네 옆에 있고 싶어서~"
    ];
    private static readonly string[] halloween =
        ["과자 안 주면… 폴더 앞에 앉을 거야.","나 무섭지? …귀엽다고?","오늘 먹이는 사탕 맛이면 좋겠다.","뒤에 유령! …내 그림자네.","분장했으니까 못 알아보겠지?","사탕 찾으러 종종종…"];
    private static readonly string[] christmas =
        ["여기 양말 걸어두면 되나?","선물은 나야.","산타 할아버지, 나 파일 잘 먹었어요.","눈 오면 발자국 찍어야지.","오늘은 좀 들떠도 되지?","선물 배달 중~ 길 좀 비켜줘!"];

    public static string Idle(Random random)
    {
        // Outside the Normal season, random.Next(2) gives an even chance of a seasonal line; in
        // the Normal season the everyday pool is always used and no coin is drawn.
        var seasonal = SpriteAtlas.Season != Season.Normal && random.Next(2) == 0;
        // When a seasonal line is chosen, any season other than Halloween takes the Christmas
        // pool.
        var lines = !seasonal ? normal :
            SpriteAtlas.Season == Season.Halloween ? halloween : christmas;
        return lines[random.Next(lines.Length)];
    }

    public static (string Left, string Right) Pair(Random random)
    {
        if (SpriteAtlas.Season == Season.Halloween)
            return random.Next(3) switch
            {
                0 => ("와앙! 무섭지!", "으악! …너였어?"),
                1 => ("사탕 몇 개 받았어?", "세지 마. 내 거야."),
                _ => ("같이 사탕 받으러 가자!", "넌 문 두드려. 난 뒤에 있을게.")
            };
        // Any season other than Halloween, Normal included, reaches these Christmas exchanges,
        // since Pair checks only for Halloween.
        return random.Next(3) switch
        {
            0 => ("메리 크리스마스!", "너도! 내 선물은?"),
            1 => ("여기 붙어 있자. 따뜻해.", "조금만이야."),
            _ => ("산타 봤어?", "방금 지나간 게 너 아니야?")
        };
    }

    /// <summary>
    /// Seasons other than Halloween and Christmas fall through to the everyday pair.
    /// </summary>
    public static (string Awake, string Asleep) SleepingPair() => SpriteAtlas.Season switch
    {
        Season.Halloween => ("유령 왔다아…", "으응… 내일 무서울게…"),
        Season.Christmas => ("일어나! 선물 왔어!", "으응… 담요 안에 넣어줘…"),
        _ => ("일어나~ 같이 놀자!", "으응… 조금만 더…")
    };
}
