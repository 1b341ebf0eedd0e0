using System.Collections.Generic;
using System.Linq;
using ObmeLia.Persistence.Models;


namespace ObmeLia.Persistence.Helpers
{
    public class TwoREIDResultCombiner
    {
        /// <summary>
        /// 두 개의 PersonFaceVectorEventImgModel 리스트를 합치고,
        /// 같은 Guid를 가질 경우 Similarity가 높은 항목을 선택합니다.
        /// </summary>
        public static List<PersonFaceVectorEventImgModel> Combine(
            List<PersonFaceVectorEventImgModel> personResults,
            List<PersonFaceVectorEventImgModel> faceResults)
        {
            return CombineLogic(personResults, faceResults,
                x => x.Guid,
                x => x.Similarity
            );
        }

        /// <summary>
        /// 두 개의 PersonFaceVectorEventImgModel 리스트를 합치고,
        /// 같은 Guid와 ComparedFaceGuid 조합을 가질 경우 첫 번째 항목만 남깁니다.
        /// </summary>
        public static List<PersonFaceVectorEventImgModel> CombineDeDuplicatesIncludingComparedFace(
            List<PersonFaceVectorEventImgModel> personResults,
            List<PersonFaceVectorEventImgModel> faceResults)
        {
            return personResults.Concat(faceResults)
                .GroupBy(x => (x.Guid, x.ComparedFaceGuid)) // 튜플로 그룹핑
                .Select(g => g.First()) // 그룹 내 첫 번째 요소만 선택
                .ToList();
        }

        /// <summary>
        /// 두 개의 PersonFaceVectorSearchDto 리스트를 합치고,
        /// 같은 Guid를 가질 경우 Similarity가 높은 항목을 선택합니다.
        /// </summary>
        public static List<PersonFaceVectorSearchDto> CombineWithDto(
            List<PersonFaceVectorSearchDto> personResults,
            List<PersonFaceVectorSearchDto> faceResults)
        {
            return CombineLogic(personResults, faceResults,
                x => x.Guid,
                x => x.Similarity
            );
        }

        /// <summary>
        /// 제네릭 병합 로직: 키를 기준으로 두 리스트를 합치고 score가 높은 항목을 선택
        /// </summary>
        private static List<T> CombineLogic<T>(
            List<T> list1,
            List<T> list2,
            System.Func<T, string> getKey,
            System.Func<T, float> getScore)
        {
            var dict = new Dictionary<string, T>();

            // 첫 번째 리스트 삽입
            foreach (var item in list1)
            {
                string key = getKey(item);
                dict[key] = item;
            }

            // 두 번째 리스트 병합 (score가 높으면 대체)
            foreach (var item in list2)
            {
                string key = getKey(item);
                if (!dict.TryGetValue(key, out T existing) || getScore(item) > getScore(existing))
                {
                    dict[key] = item;
                }
            }

            return dict.Values.ToList();
        }
    }
}
