using UnityEngine;

//MonoBehaviour class you want to use to locate the assembly and use it in the generated code

public class PPAssemblyLocator : MonoBehaviour
{
	// Just leave it empty.
	// This class is only used to locate the assembly
}
