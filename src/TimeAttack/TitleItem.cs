/*
 * Row variant that only displays a section title string.
 */
using UnityEngine;

namespace TimeAttack
{
    public class TitleItem : MonoBehaviour
    {
        [SerializeField]
        private TurboLabel titleLabel;

        public void Start()
        {
        }

        public void Init(string titleText)
        {
            titleLabel.text = titleText;
        }
    }
}
