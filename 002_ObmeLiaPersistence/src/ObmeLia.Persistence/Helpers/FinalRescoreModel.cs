/*
 * Holds optional similarity scores and which of two categories is selected. Each score class has
 * two constructors: one takes a float and sets HasValue true, the other leaves Value at
 * float.MinValue and HasValue false. The enum selects Person (0) or Face (1).
 */
namespace ObmeLia.Persistence.Helpers
{
    public class FinalRescoreModel
    {
        public enum SelectedCategoryBeforeFinalRescore
        {
            Person = 0,
            Face = 1
        }
        public class PersonSimilarity
        {
            public float Value { get; } = float.MinValue;
            public bool HasValue { get; }
            public PersonSimilarity(float value)
            {
                Value = value;
                HasValue = true;
            }
            public PersonSimilarity()
            {
                HasValue = false;
            }
        }
        public class FaceSimilarity
        {
            public float Value { get; } = float.MinValue;
            public bool HasValue { get; }
            public FaceSimilarity(float value)
            {
                Value = value;
                HasValue = true;
            }
            public FaceSimilarity()
            {
                HasValue = false;
            }
        }
    }
}
